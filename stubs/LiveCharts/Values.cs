// Stand-in for LiveCharts' chart values, its Geared values and its Xy mapper: a real observable
// list of values and a mapper that keeps the functions giving each value's X and Y.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace LiveCharts
{
    /// <summary>
    /// Values a series plots: a list that tells when it changes.
    /// </summary>
    public interface IChartValues : IList, INotifyCollectionChanged
    {
    }
}

namespace LiveCharts.Geared
{
    public class GearedValues<T> : ObservableCollection<T>, IChartValues
    {
        /// <summary>
        /// Adds the values in order, with one change notice for all of them.
        /// </summary>
        public void AddRange(IEnumerable<T> values)
        {
            foreach (T value in values) Items.Add(value);
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}

namespace LiveCharts.Configurations
{
    /// <summary>
    /// Gives each value of a series its point: X from the value and its index, Y from the value.
    /// </summary>
    public class CartesianMapper<T> : IPointMapper
    {
        public Func<T, int, double> XFunc { get; private set; } = (value, index) => index;
        public Func<T, double> YFunc { get; private set; } = value => 0;

        public CartesianMapper<T> X(Func<T, int, double> x)
        {
            XFunc = x;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> y)
        {
            YFunc = y;
            return this;
        }

        public (double X, double Y) Map(object value, int index) => (XFunc((T)value, index), YFunc((T)value));
    }

    /// <summary>
    /// What a series asks of its Configuration, whatever the values' type.
    /// </summary>
    public interface IPointMapper
    {
        (double X, double Y) Map(object value, int index);
    }

    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>() => new CartesianMapper<T>();
    }
}
