using System.Windows;
using BridaRo.Utils;

namespace BridaRo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The pipe on which the device manager sends its messages to the overlay.
        /// </summary>
        public const string MgrToUiPipeName = "BridaRoMgrToUi";

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            NamedPipeMgrToUiService.CreatePipeServer(MgrToUiPipeName);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            NamedPipeMgrToUiService.StopPipeServer(MgrToUiPipeName);
        }
    }
}
