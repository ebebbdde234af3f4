using System.Windows;
using System.Windows.Controls;

namespace NeuroTracServer.Views
{
    /// <summary>
    /// Interaction logic for RecoveryKeyView.xaml
    /// </summary>
    public partial class RecoveryKeyView : Window
    {
        /// <summary>
        /// All content comes from the XAML. The code-behind only loads it.
        /// </summary>
        public RecoveryKeyView()
        {
            InitializeComponent();
        }
    }
}
