/*
 * Code-behind for a plot control that gives each instance its own new SimplePlotViewModel.
 */
using System.Windows.Controls;
using GalviNix.viewmodel;

namespace GalviNix.view
{
    /// <summary>
    /// Interaction logic for SimplePlot.xaml
    /// </summary>
    public partial class SimplePlot : UserControl
    {
        public SimplePlot()
        {
            // The view model is set before InitializeComponent, so bindings made while the XAML
            // loads already find it.
            DataContext = new SimplePlotViewModel();
            InitializeComponent();
        }
    }
}
