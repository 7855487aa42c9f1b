using System.Windows;

namespace QUAVOTEC.Service
{
    /// <summary>
    /// Shows a view model in a modal window owned by the main window, through the view that
    /// App.xaml's data templates give its type.
    /// </summary>
    public class DialogService
    {
        // True when the user confirms.
        public bool? ShowDialog(object viewModel, string title)
        {
            var window = new Window
            {
                Title = title,
                Content = viewModel,
                Owner = Application.Current.MainWindow,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            return window.ShowDialog();
        }
    }
}
