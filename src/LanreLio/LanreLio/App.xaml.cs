using System.Windows;

namespace LanreLio;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
