using System.Windows;

namespace MSFS_Bridge_WPF;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
}
