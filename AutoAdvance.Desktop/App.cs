using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AutoAdvance.Core;
using Microsoft.Win32;

namespace AutoAdvance.Desktop;
