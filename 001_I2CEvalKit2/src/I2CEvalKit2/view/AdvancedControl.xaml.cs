/*
 * Code-behind that picks this control's view model from VeiwModelAnchor.PumpVeiws before loading
 * the XAML.
 */
using System.Windows.Controls;
using I2CEvalKit2.viewmodel;

namespace I2CEvalKit2.view
{
    /// <summary>
    /// Interaction logic for AdvancedControl.xaml
    /// </summary>
    public partial class AdvancedControl : UserControl
    {
        public AdvancedControl()
        {
            // Setting this before InitializeComponent lets the XAML bindings resolve against it.
            DataContext = VeiwModelAnchor.PumpVeiws[VeiwModelAnchor.getAdvancedControlViewModel()];
            InitializeComponent();
        }
    }
}
