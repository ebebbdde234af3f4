/*
 * Code-behind of the download-update window; only loads its XAML markup.
 */
using System.Windows;

namespace NeuroTracServer.Views
{
    public partial class DownloadUpdateView : Window
    {
        public DownloadUpdateView()
        {
            InitializeComponent();
        }
    }
}
