/* App.xaml.cs: code-behind for the PaintbyNumber application.
 */

using System.Windows;

namespace PaintbyNumber
{
    public partial class App : Application
    {
    }
}
