using System.Windows.Controls;
using I2CEvalKit2.viewmodel;

namespace I2CEvalKit2.view
{
    /// <summary>
    /// Interaction logic for PlotWindow.xaml: the plots of one pump, with a second pump beside them.
    /// </summary>
    public partial class PlotWindow : UserControl
    {
        /// <summary>
        /// The view model's position in VeiwModelAnchor.PlotWindows.
        /// </summary>
        public int PlotID { get; private set; }

        public PlotWindow(int pumpID)
        {
            PlotID = VeiwModelAnchor.getPlotWindowViewModel(pumpID);
            DataContext = VeiwModelAnchor.PlotWindows[PlotID];
            InitializeComponent();
        }
    }
}
