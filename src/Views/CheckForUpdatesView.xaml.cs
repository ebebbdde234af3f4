/*
 * Code-behind of the check-for-updates window; only loads its XAML markup.
 */
using System.Windows;

namespace NeuroTracServer.Views
{
    public partial class CheckForUpdatesView : Window
    {
        public CheckForUpdatesView()
        {
            InitializeComponent();
        }
    }
}
