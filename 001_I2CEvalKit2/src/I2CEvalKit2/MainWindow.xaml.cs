using System.Windows;
using System.Windows.Controls;

namespace GalviNix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the visual tree declared in MainWindow.xaml.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
