/*
 * Code-behind of the main window; it only loads its XAML markup.
 */
using System.Windows;

namespace NeuroTracServer.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
