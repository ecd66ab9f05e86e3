using System.Windows.Controls;
using GalviNix.viewmodel;

namespace GalviNix.view
{
    /// <summary>
    /// Interaction logic for AdvancedControl.xaml
    /// </summary>
    public partial class AdvancedControl : UserControl
    {
        public AdvancedControl()
        {
            // DataContext is set before InitializeComponent, so bindings resolve against this view
            // model.
            DataContext = new AdvancedControlViewModel();
            InitializeComponent();
        }
    }
}
