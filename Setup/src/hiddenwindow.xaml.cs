using System.Windows;
using System.Windows.Controls;

namespace Installer
{
    /// <summary>
    /// Interaction logic for hiddenwindow.xaml
    /// </summary>
    public partial class HiddenWindow : Window
    {
        /// <summary>
        /// The window is empty, so it is useful only as a bare Window instance.
        /// </summary>
        public HiddenWindow()
        {
            InitializeComponent();
        }
    }
}
