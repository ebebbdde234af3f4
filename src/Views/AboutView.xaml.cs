/*
 * Code-behind of the about window; it only loads its XAML.
 */
using System.Windows;

namespace NeuroTracServer.Views
{
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
