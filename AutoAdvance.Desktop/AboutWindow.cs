/*
 * Builds the About window as one scrolling column of localized texts, with the contact address in
 * a read-only box, a button that copies that address to the clipboard and reports the outcome, a
 * button that opens a technical-info dialog, and a close button.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace AutoAdvance.Desktop;

sealed class AboutWindow : Window
{
    /// <summary>
    /// The read-only box shows this constant and the copy button writes it, so both always match.
    /// </summary>
    internal const string ContactEmail = "support@helpdesk.example";

    internal AboutWindow()
    {
        Title = L.T("About");
        Width = 540;
        // The height cap is the work area minus 32, but never below 320. For example, a 1040-pixel
        // work area gives 1008. SizeToContent grows the window up to that cap, and past it the
        // ScrollViewer scrolls.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 32);
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references follow any later replacement of the "Surface" and "Text" resources.
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(ForegroundProperty, "Text");

        var root = new StackPanel { Margin = new Thickness(24) };
        var scroller = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroller;
        root.Children.Add(new TextBlock { Text = "AutoAdvance", FontSize = 26, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = L.T("AboutSummary"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        root.Children.Add(new TextBlock { Text = MainWindow.BuildLabel + " · Beta" });
        root.Children.Add(new TextBlock { Text = "Alex Sample · © 2026", Margin = new Thickness(0, 8, 0, 18) });
        root.Children.Add(new TextBlock { Text = L.T("ContactSupport"), FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        // With no border and a transparent background, the box looks like plain text but still
        // lets the address be selected.
        var email = new TextBox
        {
            Text = ContactEmail,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 4, 0, 4)
        };
        // Screen readers get a localized name because the box has no visible label.
        AutomationProperties.SetName(email, L.T("ContactEmail"));
        root.Children.Add(email);
        root.Children.Add(new TextBlock
        {
            Text = L.T("DonationSupport"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 14)
        });
        var copied = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var copy = new Button { Content = L.T("CopyEmail") };
        // Clipboard.SetText can throw if another process holds the clipboard, so the message
        // appears in the status text instead.
        copy.Click += (_, _) => { try { Clipboard.SetText(ContactEmail); copied.Text = L.T("EmailCopied"); } catch (Exception ex) { copied.Text = L.Error(ex); } };
        root.Children.Add(copy);
        root.Children.Add(copied);
        var technical = new Button { Content = L.T("TechnicalInfo") };
        technical.Click += (_, _) => UiDialog.Show(this, L.T("AboutLimits") + "\n\n" + L.T("StorageInfo"), L.T("TechnicalInfo"), MessageBoxButton.OK);
        root.Children.Add(technical);
        // IsCancel lets Escape press this button.
        var close = new Button { Content = L.T("ClosePreview"), IsCancel = true };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
    }
}
