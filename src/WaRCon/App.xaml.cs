using System.Windows;

namespace WaRCon
{
    /// <summary>
    /// Starts the program with its main window.
    /// </summary>
    public sealed partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
