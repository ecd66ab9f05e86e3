/*
 * Draws a collection of doubles as one blue line in a hosted ZedGraph control, redrawing it
 * whenever that collection changes. LineSeries is a dependency property. Its change callback moves
 * the CollectionChanged handler from the old collection to the new one and draws the new one
 * straight away. Each redraw throws away the pane's curves and rebuilds one curve from the whole
 * collection. Only the most recently assigned collection can trigger a redraw.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using ZedGraph;

namespace GalviNix.view
{
    /// <summary>
    /// Interaction logic for ZedGraphWpf.xaml
    /// </summary>
    public partial class ZedGraphWpf : UserControl
    {
        public ZedGraphWpf()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binds two-way by default, and each newly assigned collection is hooked, and the old one
        /// unhooked, by OnLineSeriesChanged.
        /// </summary>
        public static readonly DependencyProperty LineSeriesProperty = DependencyProperty.Register(
                "LineSeries",
                typeof(ObservableCollection<double>),
                typeof(ZedGraphWpf),
                new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                new PropertyChangedCallback(OnLineSeriesChanged)));

        public ObservableCollection<double> LineSeries
        {
            get { return (ObservableCollection<double>)this.GetValue(LineSeriesProperty); }
            set { this.SetValue(LineSeriesProperty, value); }
        }

        private static void OnLineSeriesChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static, so the owning control arrives as sender and the handler is
            // reached through it.
            ZedGraphWpf v = sender as ZedGraphWpf;
            ObservableCollection<double> l = e.NewValue as ObservableCollection<double>;
            if (e.OldValue is ObservableCollection<double> old)
                old.CollectionChanged -= v.lineSeriesChanged;
            // A null collection hooks nothing, so the plot stays as it was; a new one is drawn at once.
            if (l != null)
            {
                l.CollectionChanged += v.lineSeriesChanged;
                // Calling the handler directly draws the new data before any change happens; its
                // event args are null here and the handler does not read them.
                v.lineSeriesChanged(l, null);
            }
        }

        private void lineSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<double> c = (ObservableCollection<double>)sender;
            GraphPane myPane = this.myZedGraph.GraphPane;

            PointPairList ls = new PointPairList();
            double xx = 0;
            // Samples are spaced 1/62 apart on x, so 124 samples run from 0 up to 123/62, about
            // 1.98.
            foreach (double d in c)
            {
                ls.Add(xx, d);
                xx += 1.0 / 62.0;
            }
            // Clearing first keeps the pane at a single curve rather than stacking one curve per
            // change.
            myPane.CurveList.Clear();
            myPane.AddCurve("Plot Series", ls, Color.Blue, SymbolType.None);

            this.myZedGraph.Refresh();
        }
    }
}
