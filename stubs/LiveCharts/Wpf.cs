// Stand-in for LiveCharts.Wpf: a plain renderer. CartesianChart lays its series over one another;
// each LineSeries draws its values as a line, scaled with the other visible series of the same
// Y axis (ScalesYAt), and shows its title in its own colour.
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCharts.Configurations;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// The series here are the LineSeries placed as children of this Grid, and no axes, legend or
    /// tooltip are drawn; real LiveCharts takes its series through the chart's Series collection
    /// and draws axes.
    /// </summary>
    public class CartesianChart : Grid
    {
        internal IEnumerable<LineSeries> Series => Children.OfType<LineSeries>();
    }

    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IChartValues), typeof(LineSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnValuesChanged));
        public static readonly DependencyProperty ConfigurationProperty = DependencyProperty.Register(nameof(Configuration), typeof(object), typeof(LineSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(LineSeries),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ScalesYAtProperty = DependencyProperty.Register(nameof(ScalesYAt), typeof(int), typeof(LineSeries),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((LineSeries)d).RedrawChart()));
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(LineSeries),
            new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

        public IChartValues? Values { get => (IChartValues?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
        /// <summary>
        /// A CartesianMapper of the values' type; without one, X is the index and Y the value.
        /// </summary>
        public object? Configuration { get => GetValue(ConfigurationProperty); set => SetValue(ConfigurationProperty, value); }
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public int ScalesYAt { get => (int)GetValue(ScalesYAtProperty); set => SetValue(ScalesYAtProperty, value); }
        public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

        public LineSeries()
        {
            IsVisibleChanged += (s, e) => RedrawChart();
        }

        private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (LineSeries)d;
            if (e.OldValue is INotifyCollectionChanged old) old.CollectionChanged -= series.ValuesChanged;
            if (e.NewValue is INotifyCollectionChanged now) now.CollectionChanged += series.ValuesChanged;
        }

        private void ValuesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RedrawChart();

        /// <summary>
        /// Series of one axis share its scale, so a change to one redraws them all.
        /// </summary>
        private void RedrawChart()
        {
            if (Parent is CartesianChart chart)
                foreach (var series in chart.Series) series.InvalidateVisual();
            else
                InvalidateVisual();
        }

        internal List<Point> Points()
        {
            var points = new List<Point>();
            if (Values == null) return points;
            int index = 0;
            foreach (object value in (IEnumerable)Values)
            {
                var (x, y) = Configuration is IPointMapper mapper
                    ? mapper.Map(value, index)
                    : (index, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                points.Add(new Point(x, y));
                index++;
            }
            return points;
        }

        protected override void OnRender(DrawingContext dc)
        {
            List<Point> points = Points();
            var peers = Parent is CartesianChart chart
                ? chart.Series.Where(s => s.IsVisible && s.ScalesYAt == ScalesYAt).SelectMany(s => s.Points()).ToList()
                : points;
            var title = new FormattedText(Title ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Stroke, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Titles are drawn on the plot itself, whereas real LiveCharts shows series titles
            // only in its legend and tooltips.
            dc.DrawText(title, new Point(ScalesYAt == 0 ? 4 : ActualWidth - title.Width - 4, 4 + 14 * TitleRow()));
            if (points.Count < 2 || peers.Count == 0) return;

            double minX = peers.Min(p => p.X), maxX = peers.Max(p => p.X);
            double minY = peers.Min(p => p.Y), maxY = peers.Max(p => p.Y);
            double spanX = maxX > minX ? maxX - minX : 1, spanY = maxY > minY ? maxY - minY : 1;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext g = geometry.Open())
            {
                g.BeginFigure(Scale(points[0]), false, false);
                g.PolyLineTo(points.Skip(1).Select(Scale).ToList(), true, false);
            }
            // A straight polyline with no fill and no point markers; a real LineSeries by default
            // smooths the line, fills the area beneath it and marks each point.
            dc.DrawGeometry(null, new Pen(Stroke, 1.5), geometry);

            Point Scale(Point p) => new Point((p.X - minX) / spanX * ActualWidth, ActualHeight - (p.Y - minY) / spanY * ActualHeight);
        }

        /// <summary>
        /// Titles of visible series stack down their axis' side of the chart.
        /// </summary>
        private int TitleRow() => Parent is CartesianChart chart
            ? chart.Series.Where(s => s.IsVisible && s.ScalesYAt == ScalesYAt).TakeWhile(s => s != this).Count()
            : 0;
    }
}
