using System.Windows;

namespace AutoAdvance.Desktop;

public partial class MainWindow : Window
{
}
