using System.Windows;

using Toolkit.DeviceManager;

namespace DeviceManager
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Reads the start switches (debug, query_model), then shows the main window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AssemblyMgr.StartArgsParse(e.Args);
            new MainWindow().Show();
        }
    }
}
