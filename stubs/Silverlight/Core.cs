// Stand-in for the Silverlight 5 runtime: dependency properties, dispatcher, application, geometry
// structs and small helper types, under Silverlight's own names. It draws nothing.
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) { PropertyChangedCallback = propertyChangedCallback; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback) { DefaultValue = defaultValue; PropertyChangedCallback = propertyChangedCallback; }
        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public struct DependencyPropertyChangedEventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty p, object oldValue, object newValue) : this() { Property = p; OldValue = oldValue; NewValue = newValue; }
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        static readonly List<DependencyProperty> _all = new List<DependencyProperty>();
        public static readonly object UnsetValue = new object();
        internal string Name;
        internal Type PropertyType, OwnerType;
        internal PropertyMetadata Metadata;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var dp = new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType, Metadata = typeMetadata };
            lock (_all) _all.Add(dp);
            return dp;
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Register(name, propertyType, ownerType, defaultMetadata);
        }

        internal object DefaultValue
        {
            get
            {
                var v = Metadata == null ? null : Metadata.DefaultValue;
                if (v == null && PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null)
                    v = Activator.CreateInstance(PropertyType);
                return v;
            }
        }

        // Finds the property of this name declared on the type or one of its bases.
        internal static DependencyProperty Find(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                lock (_all)
                    foreach (var dp in _all)
                        if (dp.OwnerType == type && dp.Name == name) return dp;
            }
            return null;
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> _local = new Dictionary<DependencyProperty, object>();
        readonly Dictionary<DependencyProperty, object> _style = new Dictionary<DependencyProperty, object>();
        readonly Dictionary<DependencyProperty, System.Windows.Data.BindingExpression> _bindings = new Dictionary<DependencyProperty, System.Windows.Data.BindingExpression>();

        // Raised after any dependency property of this object changed its effective value.
        internal event Action<DependencyObject, DependencyProperty> ValueChanged;

        public Dispatcher Dispatcher { get { return Dispatcher.Main; } }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            if (_local.TryGetValue(dp, out v) || _style.TryGetValue(dp, out v)) return v;
            return GetDefaultValue(dp);
        }

        internal virtual object GetDefaultValue(DependencyProperty dp)
        {
            return dp.DefaultValue;
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object v;
            return _local.TryGetValue(dp, out v) ? v : UnsetValueOf();
        }

        static object UnsetValueOf() { return DependencyProperty.UnsetValue; }

        // A local value replaces a binding, as in Silverlight.
        public void SetValue(DependencyProperty dp, object value)
        {
            _bindings.Remove(dp);
            SetLocal(dp, value);
        }

        public void ClearValue(DependencyProperty dp)
        {
            _bindings.Remove(dp);
            Change(dp, () => _local.Remove(dp));
        }

        internal void SetLocal(DependencyProperty dp, object value)
        {
            Change(dp, () => _local[dp] = value);
        }

        internal void SetStyleValue(DependencyProperty dp, object value)
        {
            Change(dp, () => _style[dp] = value);
        }

        internal void SetBindingExpression(DependencyProperty dp, System.Windows.Data.BindingExpression expr)
        {
            _bindings[dp] = expr;
            expr.Update();
        }

        internal bool IsBoundBy(DependencyProperty dp, System.Windows.Data.BindingExpression expr)
        {
            System.Windows.Data.BindingExpression e;
            return _bindings.TryGetValue(dp, out e) && e == expr;
        }

        void Change(DependencyProperty dp, Action change)
        {
            var old = GetValue(dp);
            change();
            var now = GetValue(dp);
            if (!Equals(old, now)) OnValueChanged(dp, old, now);
        }

        internal virtual void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            if (dp.Metadata != null && dp.Metadata.PropertyChangedCallback != null)
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, oldValue, newValue));
            var h = ValueChanged;
            if (h != null) h(this, dp);
        }
    }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static bool operator ==(Point a, Point b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Point a, Point b) { return !(a == b); }
        public override bool Equals(object o) { return o is Point && (Point)o == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode(); }
        public override string ToString() { return X + "," + Y; }
    }

    public struct Size
    {
        public Size(double width, double height) : this()
        {
            if (width < 0 || height < 0) throw new ArgumentException("Width and Height cannot be negative.");
            Width = width; Height = height;
        }
        public double Width { get; set; }
        public double Height { get; set; }
        public static bool operator ==(Size a, Size b) { return a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(Size a, Size b) { return !(a == b); }
        public override bool Equals(object o) { return o is Size && (Size)o == this; }
        public override int GetHashCode() { return Width.GetHashCode() ^ Height.GetHashCode(); }
        public override string ToString() { return Width + "," + Height; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) : this()
        {
            if (width < 0 || height < 0) throw new ArgumentException("Width and Height cannot be negative.");
            X = x; Y = y; Width = width; Height = height;
        }
        public Rect(Point point1, Point point2) : this(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y), Math.Abs(point2.X - point1.X), Math.Abs(point2.Y - point1.Y)) { }
        public Rect(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public static Rect Empty { get { return new Rect { X = double.PositiveInfinity, Y = double.PositiveInfinity, Width = double.NegativeInfinity, Height = double.NegativeInfinity }; } }
        public bool IsEmpty { get { return Width < 0; } }
        public double Left { get { return X; } }
        public double Top { get { return Y; } }
        public double Right { get { return IsEmpty ? double.NegativeInfinity : X + Width; } }
        public double Bottom { get { return IsEmpty ? double.NegativeInfinity : Y + Height; } }

        public void Intersect(Rect rect)
        {
            if (IsEmpty || rect.IsEmpty || rect.X > Right || X > rect.Right || rect.Y > Bottom || Y > rect.Bottom)
            {
                this = Empty;
                return;
            }
            double l = Math.Max(X, rect.X), t = Math.Max(Y, rect.Y);
            Width = Math.Min(Right, rect.Right) - l;
            Height = Math.Min(Bottom, rect.Bottom) - t;
            X = l; Y = t;
        }

        public static bool operator ==(Rect a, Rect b) { return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(Rect a, Rect b) { return !(a == b); }
        public override bool Equals(object o) { return o is Rect && (Rect)o == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Width.GetHashCode() ^ Height.GetHashCode(); }
        public override string ToString() { return IsEmpty ? "Empty" : X + "," + Y + "," + Width + "," + Height; }
    }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum Visibility { Visible, Collapsed }

    public struct FontWeight
    {
        internal int Weight;
        public override string ToString() { return Weight.ToString(); }
    }

    public static class FontWeights
    {
        public static FontWeight SemiBold { get { return new FontWeight { Weight = 600 }; } }
        public static FontWeight Bold { get { return new FontWeight { Weight = 700 }; } }
    }

    public struct FontStyle
    {
        internal bool Italic;
        public override string ToString() { return Italic ? "Italic" : "Normal"; }
    }

    public static class FontStyles
    {
        public static FontStyle Normal { get { return new FontStyle(); } }
        public static FontStyle Italic { get { return new FontStyle { Italic = true }; } }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public static class Clipboard
    {
        static string _text = "";
        public static void SetText(string text) { _text = text ?? ""; }
        public static string GetText() { return _text; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Host = new SilverlightHost();
            Resources = new ResourceDictionary();
        }

        public static Application Current { get; private set; }
        public SilverlightHost Host { get; private set; }
        public ResourceDictionary Resources { get; private set; }

        UIElement _root;
        public UIElement RootVisual
        {
            get { return _root; }
            set { _root = value; if (value != null) value.InvalidateMeasure(); }
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost() { Settings = new Settings(); Content = new Content(); }
        public Settings Settings { get; private set; }
        public Content Content { get; private set; }
    }

    public class Settings
    {
        public bool EnableGPUAcceleration { get; set; }
    }

    public class Content
    {
        public double ActualWidth { get; internal set; }
        public double ActualHeight { get; internal set; }
        public event EventHandler Resized;
        internal void RaiseResized() { if (Resized != null) Resized(this, EventArgs.Empty); }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static readonly Dispatcher Main = new Dispatcher();
        internal readonly Queue<Action> Queue = new Queue<Action>();

        public void BeginInvoke(Action a) { Queue.Enqueue(a); }

    }
}

namespace System.Windows.Documents
{
    public enum LogicalDirection { Backward, Forward }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        public static bool GetIsInDesignMode(System.Windows.DependencyObject element) { return false; }
    }
}
