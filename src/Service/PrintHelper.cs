using System.Windows.Controls;
using System.Windows.Media;

namespace QUAVOTEC.Service
{
    public static class PrintHelper
    {
        /// <summary>
        /// Shows the system print dialog, then prints the visual under the description.
        /// </summary>
        public static void PrintWithSettings(Visual visual, string description)
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(visual, description);
        }
    }
}
