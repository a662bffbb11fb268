/* ProgressWindow.xaml.cs: code-behind for the ProgressWindow dialog code.
 */

using System.Windows;

namespace PaintbyNumber
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Only hosts a progress bar; updating it is left to the caller.
        /// </summary>
        public ProgressWindow()
        {
            InitializeComponent();
        }
    }
}
