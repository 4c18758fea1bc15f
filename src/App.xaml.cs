using System.Windows;
using Livet;

namespace Belvetra.FutonWriter
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs before the main window and its view model are created.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            DispatcherHelper.UIDispatcher = this.Dispatcher;
        }
    }
}
