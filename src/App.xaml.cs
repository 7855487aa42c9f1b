/*
 * Builds the app at startup: a DialogService is registered in ServiceContainer, one
 * SerialPortService is created and handed to MainViewModel, and MainWindow is shown bound to that
 * view model. On exit the view model is disposed before the port disconnects.
 */
using System.Windows;
using QUAVOTEC.Service;
using QUAVOTEC.ViewModels;

namespace QUAVOTEC
{
    public partial class App : Application
    {
        private SerialPortService _serialPortService;
        private MainViewModel _mainViewModel;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ServiceContainer.DialogService = new DialogService();
            _serialPortService = new SerialPortService();
            _mainViewModel = new MainViewModel(_serialPortService);
            // Every binding in the window resolves against this one view model.
            MainWindow = new MainWindow { DataContext = _mainViewModel };
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Stops the polling timer before the port closes.
            _mainViewModel?.Dispose();
            _serialPortService?.Disconnect();
            base.OnExit(e);
        }
    }
}
