// Stand-in for the Silverlight 5 runtime: one-way data binding (System.Windows.Data). A binding
// reads its Source, or the target's inherited DataContext, along a dotted path of properties and
// follows changes of dependency properties and INotifyPropertyChanged on the way.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }
        public string Path { get; private set; }
    }

    /// <summary>
    /// Unlike Silverlight's Binding, this one has no Mode, Converter, ConverterParameter or
    /// FallbackValue, so an IValueConverter can never be attached to a binding here.
    /// </summary>
    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class BindingExpression
    {
        readonly FrameworkElement _target;
        readonly DependencyProperty _dp;
        readonly Binding _binding;
        readonly List<Action> _detach = new List<Action>();

        internal BindingExpression(FrameworkElement target, DependencyProperty dp, Binding binding)
        {
            _target = target;
            _dp = dp;
            _binding = binding;
        }

        internal void Update()
        {
            foreach (var d in _detach) d();
            _detach.Clear();
            if (!_target.IsBoundBy(_dp, this)) return;

            object value = _binding.Source;
            if (value == null)
            {
                Listen(_target, "DataContext");
                value = _target.DataContext;
            }
            var path = _binding.Path == null ? "" : _binding.Path.Path;
            foreach (var name in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null) break;
                Listen(value, name);
                var p = value.GetType().GetProperty(name);
                value = p == null ? null : p.GetValue(value, null);
            }
            if (_binding.StringFormat != null && value != null)
                value = string.Format(CultureInfo.InvariantCulture, _binding.StringFormat, value);
            _target.SetLocal(_dp, Coerce(value, _dp.PropertyType));
        }

        static object Coerce(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            try { return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture); }
            catch (Exception) { return type.IsValueType ? Activator.CreateInstance(type) : null; }
        }

        void Listen(object source, string name)
        {
            var d = source as DependencyObject;
            if (d != null)
            {
                Action<DependencyObject, DependencyProperty> h = (s, dp) => { if (dp.Name == name) Update(); };
                d.ValueChanged += h;
                _detach.Add(() => d.ValueChanged -= h);
            }
            var n = source as INotifyPropertyChanged;
            if (n != null)
            {
                PropertyChangedEventHandler h = (s, e) => { if (e.PropertyName == name) Update(); };
                n.PropertyChanged += h;
                _detach.Add(() => n.PropertyChanged -= h);
            }
        }
    }
}
