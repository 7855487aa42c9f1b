using System.Windows;
using System.Windows.Controls;
using QUAVOTEC.ViewModels;

namespace QUAVOTEC.Views
{
    public partial class PortSettingsView : UserControl
    {
        public PortSettingsView()
        {
            InitializeComponent();
        }

        // OK confirms: the view model's DialogResult and the dialog's result are both true.
        private void OnOk(object sender, RoutedEventArgs e)
        {
            ((PortSettingsViewModel)DataContext).DialogResult = true;
            Window.GetWindow(this).DialogResult = true;
        }
    }
}
