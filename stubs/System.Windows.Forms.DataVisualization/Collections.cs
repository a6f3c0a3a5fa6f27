// Stand-in for System.Windows.Forms.DataVisualization.Charting (not served for .NET) that draws
// with System.Drawing. The collections of a chart: by position, and by name where elements have one.

using System.Collections.ObjectModel;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Chart areas, series, titles or legends. Names are unique: an element added without a name
    /// gets "&lt;Type&gt;1", "&lt;Type&gt;2", ..., and adding a name already present throws.
    /// </summary>
    public class NamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        public T this[string name]
        {
            get
            {
                int index = IndexOf(name);
                return index >= 0 ? this[index] : throw new ArgumentException($"No {typeof(T).Name} named '{name}' in the collection.", nameof(name));
            }
        }

        public int IndexOf(string name)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name == name) return i;
            }
            return -1;
        }

        protected override void InsertItem(int index, T item)
        {
            ArgumentNullException.ThrowIfNull(item);
            if (string.IsNullOrEmpty(item.Name))
            {
                int n = Count + 1;
                while (IndexOf(typeof(T).Name + n) >= 0) n++;
                item.Name = typeof(T).Name + n;
            }
            else if (IndexOf(item.Name) >= 0)
            {
                throw new ArgumentException($"A {typeof(T).Name} named '{item.Name}' is already in the collection.", nameof(item));
            }
            base.InsertItem(index, item);
        }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        /// <summary>Adds a point with one Y value and returns its index.</summary>
        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
            return Count - 1;
        }
    }
}
