/*
 * Main window code-behind that only loads its XAML; App assigns its DataContext.
 */
using System.Windows;

namespace QUAVOTEC
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
