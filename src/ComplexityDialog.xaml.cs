/* ComplexityDialog.xaml.cs: code-behind for the ComplexityDialog dialog code.
 */

using System.Windows;
using System.Windows.Controls;

namespace PaintbyNumber
{
    public partial class ComplexityDialog : Window
    {
        /// <summary>
        /// Stays null when the dialog closes without a button click.
        /// </summary>
        private string complexity;

        public ComplexityDialog()
        {
            InitializeComponent();
        }

        // Whenever any of the complexity buttons is clicked this code runs
        private void btnComplexityClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog once this handler returns, so ShowDialog
            // returns true and Complexity holds the clicked button's label.
            DialogResult = true;
            Button b = sender as Button;
            complexity = b.Content.ToString();

        }

        // Allow other code to query the selected complexity
        public string Complexity { get{return complexity;} }
    }
}
