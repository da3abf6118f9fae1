// Stand-in for the Silverlight 5 runtime: the element tree, layout, routed input events and the
// controls the library uses (System.Windows, System.Windows.Controls, System.Windows.Shapes).
// Layout and measuring are computed for real; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    internal static class LayoutManager
    {
        internal static bool Dirty;
        internal static readonly List<KeyValuePair<object, EventHandler>> LayoutUpdated = new List<KeyValuePair<object, EventHandler>>();

        internal static Size WindowSize
        {
            get
            {
                var c = Application.Current.Host.Content;
                return new Size(c.ActualWidth, c.ActualHeight);
            }
        }

        // One layout pass from the root visual at the window size, repeated while it is invalidated.
        internal static void Update()
        {
            var root = Application.Current == null ? null : Application.Current.RootVisual;
            for (int i = 0; i < 50 && Dirty; i++)
            {
                Dirty = false;
                if (root == null) return;
                root.Measure(WindowSize);
                root.Arrange(new Rect(new Point(), WindowSize));
                foreach (var h in LayoutUpdated.ToArray()) h.Value(h.Key, EventArgs.Empty);
            }
        }

        internal static void Invoke(Delegate handlers, object sender, EventArgs e)
        {
            if (handlers == null) return;
            foreach (var h in handlers.GetInvocationList())
            {
                if (IsHandled(e)) break;
                try { h.DynamicInvoke(sender, e); }
                catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
            }
        }

        internal static bool IsHandled(EventArgs e)
        {
            var m = e as MouseEventArgs;
            var k = e as KeyEventArgs;
            return (m != null && m.Handled) || (k != null && k.Handled);
        }

        // Raises an input event on the target and then on each parent until it is handled.
        internal static void Bubble(UIElement target, Func<UIElement, Delegate> handlers, RoutedEventArgs e, Action<UIElement> classHandler = null)
        {
            e.OriginalSource = target;
            for (var el = target; el != null && !IsHandled(e); el = el.VisualParent)
            {
                if (classHandler != null) classHandler(el);
                if (!IsHandled(e)) Invoke(handlers(el), el, e);
            }
        }
    }

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible, (d, e) => ((UIElement)d).InvalidateMeasure()));
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        internal UIElement VisualParent;
        internal Point VisualOffset;
        bool _measureDirty = true, _arrangeDirty = true, _measured;
        Size _lastAvailable;
        Rect _lastFinal = Rect.Empty;

        public Visibility Visibility { get { return (Visibility)GetValue(VisibilityProperty); } set { SetValue(VisibilityProperty, value); } }
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        /// <summary>
        /// OpacityMask, Clip, CacheMode and RenderTransform are plain properties here, while
        /// Silverlight backs them with dependency properties, so here they cannot be bound, raise
        /// no ValueChanged and invalidate no layout when set.
        /// </summary>
        public Brush OpacityMask { get; set; }
        public Geometry Clip { get; set; }
        public CacheMode CacheMode { get; set; }

        public Transform RenderTransform { get; set; }

        public Size DesiredSize { get; private set; }
        public Size RenderSize { get; private set; }

        internal virtual IEnumerable<UIElement> VisualChildren { get { return Enumerable.Empty<UIElement>(); } }

        internal void SetVisualParent(UIElement child, bool add)
        {
            if (child == null) return;
            child.VisualParent = add ? this : null;
            var fe = child as FrameworkElement;
            if (fe != null) fe.NotifyDataContext();
            InvalidateMeasure();
        }

        public void Measure(Size availableSize)
        {
            if (_measured && !_measureDirty && availableSize == _lastAvailable) return;
            _measured = true;
            _measureDirty = false;
            _lastAvailable = availableSize;
            DesiredSize = Visibility == Visibility.Collapsed ? new Size() : MeasureCore(availableSize);
            _arrangeDirty = true;
        }

        public void Arrange(Rect finalRect)
        {
            if (_measureDirty || !_measured) Measure(_measured ? _lastAvailable : new Size(finalRect.Width, finalRect.Height));
            if (!_arrangeDirty && finalRect == _lastFinal) return;
            _arrangeDirty = false;
            _lastFinal = finalRect;
            if (Visibility == Visibility.Collapsed)
            {
                RenderSize = new Size();
                return;
            }
            Point offset;
            RenderSize = ArrangeCore(finalRect, out offset);
            VisualOffset = offset;
        }

        internal virtual Size MeasureCore(Size availableSize) { return new Size(); }

        internal virtual Size ArrangeCore(Rect finalRect, out Point offset)
        {
            offset = new Point(finalRect.X, finalRect.Y);
            return new Size(finalRect.Width, finalRect.Height);
        }

        public void InvalidateMeasure()
        {
            for (var e = this; e != null; e = e.VisualParent)
            {
                e._measureDirty = true;
                e.MarkLayoutDirty();
            }
        }

        public void InvalidateArrange()
        {
            for (var e = this; e != null; e = e.VisualParent)
            {
                e._arrangeDirty = true;
                e.MarkLayoutDirty();
            }
        }

        void MarkLayoutDirty()
        {
            if (Application.Current != null && Application.Current.RootVisual == this) LayoutManager.Dirty = true;
        }

        public void UpdateLayout() { LayoutManager.Update(); }

        // The matrix from this element's coordinates to its topmost ancestor's.
        internal Matrix ToTop(out UIElement top)
        {
            var m = new Matrix();
            var e = this;
            for (; ; )
            {
                if (e.RenderTransform != null) m = Matrix.Multiply(m, e.RenderTransform.Value);
                m = Matrix.Multiply(m, new Matrix(1, 0, 0, 1, e.VisualOffset.X, e.VisualOffset.Y));
                if (e.VisualParent == null) break;
                e = e.VisualParent;
            }
            top = e;
            return m;
        }

        public GeneralTransform TransformToVisual(UIElement visual)
        {
            UIElement top, top2;
            var m = ToTop(out top);
            if (visual != null)
            {
                var v = visual.ToTop(out top2);
                if (top != top2) throw new ArgumentException("The elements are not in the same visual tree.");
                m = Matrix.Multiply(m, v.Invert());
            }
            return new MatrixTransform { Matrix = m };
        }

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseWheelEventHandler MouseWheel;
        public event KeyEventHandler KeyDown;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        internal Delegate Handlers(string name)
        {
            switch (name)
            {
                case "MouseLeftButtonDown": return MouseLeftButtonDown;
                case "MouseLeftButtonUp": return MouseLeftButtonUp;
                case "MouseMove": return MouseMove;
                case "MouseWheel": return MouseWheel;
                case "KeyDown": return KeyDown;
                case "GotFocus": return GotFocus;
                case "LostFocus": return LostFocus;
            }
            return null;
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN, OnLayoutPropertyChanged));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN, OnLayoutPropertyChanged));
        public static readonly DependencyProperty HorizontalAlignmentProperty = DependencyProperty.Register("HorizontalAlignment", typeof(HorizontalAlignment), typeof(FrameworkElement), new PropertyMetadata(HorizontalAlignment.Stretch, OnLayoutPropertyChanged));
        public static readonly DependencyProperty VerticalAlignmentProperty = DependencyProperty.Register("VerticalAlignment", typeof(VerticalAlignment), typeof(FrameworkElement), new PropertyMetadata(VerticalAlignment.Stretch, OnLayoutPropertyChanged));
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty TagProperty = DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), null);

        static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((UIElement)d).InvalidateMeasure(); }

        public FrameworkElement() { Resources = new ResourceDictionary(); }

        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        public HorizontalAlignment HorizontalAlignment { get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); } set { SetValue(HorizontalAlignmentProperty, value); } }
        public VerticalAlignment VerticalAlignment { get { return (VerticalAlignment)GetValue(VerticalAlignmentProperty); } set { SetValue(VerticalAlignmentProperty, value); } }
        public object DataContext { get { return GetValue(DataContextProperty); } set { SetValue(DataContextProperty, value); } }
        public object Tag { get { return GetValue(TagProperty); } set { SetValue(TagProperty, value); } }
        public string Name { get; set; }
        public Cursor Cursor { get; set; }
        public ResourceDictionary Resources { get; set; }
        /// <summary>
        /// Returns the visual parent, while Silverlight's Parent is the logical parent, which
        /// differs for elements built from a control template.
        /// </summary>
        public DependencyObject Parent { get { return VisualParent; } }

        // A TextBlock measures itself whenever asked; other elements report their arranged size.
        internal virtual Size? IntrinsicSize { get { return null; } }
        public double ActualWidth { get { var s = IntrinsicSize; return s.HasValue ? s.Value.Width : RenderSize.Width; } }
        public double ActualHeight { get { var s = IntrinsicSize; return s.HasValue ? s.Value.Height : RenderSize.Height; } }

        // LayoutUpdated is raised after every layout pass, for every subscriber, as in Silverlight.
        public event EventHandler LayoutUpdated
        {
            add { LayoutManager.LayoutUpdated.Add(new KeyValuePair<object, EventHandler>(this, value)); }
            remove { LayoutManager.LayoutUpdated.RemoveAll(p => p.Key == this && p.Value == value); }
        }

        /// <summary>
        /// Returns nothing here, while Silverlight's SetBinding returns the binding expression it
        /// creates.
        /// </summary>
        public void SetBinding(DependencyProperty dp, Binding binding)
        {
            SetBindingExpression(dp, new BindingExpression(this, dp, binding));
        }

        internal override object GetDefaultValue(DependencyProperty dp)
        {
            var p = VisualParent as FrameworkElement;
            if (dp == DataContextProperty && p != null) return p.DataContext;
            return base.GetDefaultValue(dp);
        }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            base.OnValueChanged(dp, oldValue, newValue);
            if (dp == DataContextProperty)
                foreach (var c in VisualChildren.OfType<FrameworkElement>()) c.NotifyDataContext();
        }

        // Tells this element and its children that the inherited DataContext may have changed.
        internal void NotifyDataContext()
        {
            if (ReadLocalValue(DataContextProperty) != DependencyProperty.UnsetValue) return;
            base.OnValueChanged(DataContextProperty, null, DataContext);
            foreach (var c in VisualChildren.OfType<FrameworkElement>()) c.NotifyDataContext();
        }

        /// <summary>
        /// Silverlight also has Margin, MinWidth, MaxWidth, MinHeight and MaxHeight, which this
        /// stub lacks, so here an element's size comes only from Width and Height or from its
        /// content, capped by the available size.
        /// </summary>
        internal override Size MeasureCore(Size available)
        {
            var constraint = new Size(double.IsNaN(Width) ? available.Width : Width, double.IsNaN(Height) ? available.Height : Height);
            var s = MeasureOverride(constraint);
            double w = double.IsNaN(Width) ? s.Width : Width, h = double.IsNaN(Height) ? s.Height : Height;
            return new Size(Math.Min(w, available.Width), Math.Min(h, available.Height));
        }

        internal override Size ArrangeCore(Rect finalRect, out Point offset)
        {
            double w = !double.IsNaN(Width) ? Width : HorizontalAlignment == HorizontalAlignment.Stretch ? finalRect.Width : DesiredSize.Width;
            double h = !double.IsNaN(Height) ? Height : VerticalAlignment == VerticalAlignment.Stretch ? finalRect.Height : DesiredSize.Height;
            double dx = HorizontalAlignment == HorizontalAlignment.Left ? 0 : HorizontalAlignment == HorizontalAlignment.Right ? finalRect.Width - w : (finalRect.Width - w) / 2;
            double dy = VerticalAlignment == VerticalAlignment.Top ? 0 : VerticalAlignment == VerticalAlignment.Bottom ? finalRect.Height - h : (finalRect.Height - h) / 2;
            offset = new Point(finalRect.X + Math.Max(dx, 0), finalRect.Y + Math.Max(dy, 0));
            return ArrangeOverride(new Size(w, h));
        }

        protected virtual Size MeasureOverride(Size availableSize)
        {
            var s = new Size();
            foreach (var c in VisualChildren)
            {
                c.Measure(availableSize);
                s = new Size(Math.Max(s.Width, c.DesiredSize.Width), Math.Max(s.Height, c.DesiredSize.Height));
            }
            return s;
        }

        protected virtual Size ArrangeOverride(Size finalSize)
        {
            foreach (var c in VisualChildren) c.Arrange(new Rect(new Point(), finalSize));
            return finalSize;
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object v; return TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public sealed class UIElementCollection : Collection<UIElement>
    {
        readonly UIElement _owner;
        internal UIElementCollection(UIElement owner) { _owner = owner; }
        /// <summary>
        /// An element that already has a parent is not checked for; Silverlight throws in that
        /// case, while here the element just takes this owner as its parent and stays in its old
        /// collection too.
        /// </summary>
        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); _owner.SetVisualParent(item, true); }
        protected override void RemoveItem(int index) { var item = this[index]; base.RemoveItem(index); _owner.SetVisualParent(item, false); }
        protected override void SetItem(int index, UIElement item) { RemoveItem(index); InsertItem(index, item); }
        protected override void ClearItems() { var items = this.ToArray(); base.ClearItems(); foreach (var i in items) _owner.SetVisualParent(i, false); }
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return Children; } }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), new PropertyMetadata(0.0, OnPositionChanged));
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), new PropertyMetadata(0.0, OnPositionChanged));

        static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var p = ((UIElement)d).VisualParent;
            if (p != null) p.InvalidateArrange();
        }

        public static double GetLeft(UIElement e) { return Convert.ToDouble(e.GetValue(LeftProperty)); }
        public static double GetTop(UIElement e) { return Convert.ToDouble(e.GetValue(TopProperty)); }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var c in Children) c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var c in Children) c.Arrange(new Rect(new Point(GetLeft(c), GetTop(c)), c.DesiredSize));
            return finalSize;
        }
    }

    public class StackPanel : Panel
    {
        /// <summary>
        /// A plain property here, not a dependency property as in Silverlight, so changing it after
        /// a layout pass invalidates no measure.
        /// </summary>
        public Orientation Orientation { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            bool v = Orientation == Orientation.Vertical;
            double along = 0, across = 0;
            foreach (var c in Children)
            {
                c.Measure(v ? new Size(availableSize.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, availableSize.Height));
                along += v ? c.DesiredSize.Height : c.DesiredSize.Width;
                across = Math.Max(across, v ? c.DesiredSize.Width : c.DesiredSize.Height);
            }
            return v ? new Size(across, along) : new Size(along, across);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double pos = 0;
            foreach (var c in Children)
            {
                if (Orientation == Orientation.Vertical)
                {
                    c.Arrange(new Rect(0, pos, finalSize.Width, c.DesiredSize.Height));
                    pos += c.DesiredSize.Height;
                }
                else
                {
                    c.Arrange(new Rect(pos, 0, c.DesiredSize.Width, finalSize.Height));
                    pos += c.DesiredSize.Width;
                }
            }
            return finalSize;
        }
    }

    public class ContentPresenter : FrameworkElement
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentPresenter), new PropertyMetadata(null, OnContentChanged));

        internal static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var owner = (UIElement)d;
            owner.SetVisualParent(e.OldValue as UIElement, false);
            owner.SetVisualParent(e.NewValue as UIElement, true);
        }

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }

        /// <summary>
        /// Content that is not a UIElement gives no child here, whereas Silverlight displays it as
        /// text from its ToString().
        /// </summary>
        internal override IEnumerable<UIElement> VisualChildren
        {
            get { var c = Content as UIElement; return c == null ? Enumerable.Empty<UIElement>() : new[] { c }; }
        }
    }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty TemplateProperty = DependencyProperty.Register("Template", typeof(ControlTemplate), typeof(Control), new PropertyMetadata(null, OnTemplateChanged));
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true));

        UIElement _templateRoot;
        internal Dictionary<string, object> TemplateNames;

        static void OnTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (Control)d;
            c.SetVisualParent(c._templateRoot, false);
            c._templateRoot = null;
        }

        public ControlTemplate Template { get { return (ControlTemplate)GetValue(TemplateProperty); } set { SetValue(TemplateProperty, value); } }
        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }

        object _defaultStyleKey;
        // Setting the key applies the default style found in the key type's themes/generic.xaml.
        protected object DefaultStyleKey
        {
            get { return _defaultStyleKey; }
            set
            {
                _defaultStyleKey = value;
                var style = System.Windows.Markup.XamlReader.FindDefaultStyle(value as Type);
                if (style != null) style.ApplyTo(this);
            }
        }

        public bool ApplyTemplate()
        {
            if (_templateRoot != null || Template == null) return false;
            TemplateNames = new Dictionary<string, object>();
            _templateRoot = (UIElement)Template.Instantiate(this, TemplateNames);
            SetVisualParent(_templateRoot, true);
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate() { }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object v = null;
            if (TemplateNames != null) TemplateNames.TryGetValue(childName, out v);
            return v as DependencyObject;
        }

        public bool Focus()
        {
            // Only IsEnabled is checked; Silverlight's Focus also returns false when the control
            // is not a tab stop, is not visible or is not in the visual tree.
            if (!IsEnabled) return false;
            FocusManager.SetFocus(this);
            return true;
        }

        internal override Size MeasureCore(Size available)
        {
            ApplyTemplate();
            return base.MeasureCore(available);
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return _templateRoot == null ? Enumerable.Empty<UIElement>() : new[] { _templateRoot }; }
        }

        protected virtual void OnKeyDown(KeyEventArgs e) { }
        protected virtual void OnTextInput(TextCompositionEventArgs e) { }
        internal void RaiseOnKeyDown(KeyEventArgs e) { OnKeyDown(e); }
        internal void RaiseOnTextInput(TextCompositionEventArgs e) { OnTextInput(e); }
    }

    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), null);
        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
    }

    public class UserControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(UIElement), typeof(UserControl), new PropertyMetadata(null, ContentPresenter.OnContentChanged));
        public UIElement Content { get { return (UIElement)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
        internal override IEnumerable<UIElement> VisualChildren { get { return Content == null ? Enumerable.Empty<UIElement>() : new[] { Content }; } }
    }

    public enum LineStackingStrategy { MaxHeight, BlockLineHeight }

    // Measures by one plain rule: a character is 0.5 x its run's font size wide, a line 1.2 x the
    // font size high (LineHeight under BlockLineHeight).
    public sealed class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata("", OnTextChanged));

        public TextBlock()
        {
            Inlines = new System.Windows.Documents.InlineCollection(this);
            FontSize = 11;
            Foreground = new SolidColorBrush(Colors.Black);
            FontFamily = new FontFamily("Portable User Interface");
        }

        static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tb = (TextBlock)d;
            if (tb.Text != (string)e.NewValue) tb.SetInlines((string)e.NewValue);
        }

        void SetInlines(string text)
        {
            Inlines.Clear();
            if (!string.IsNullOrEmpty(text)) Inlines.Add(new System.Windows.Documents.Run { Text = text });
        }

        public string Text
        {
            get { return string.Concat(Inlines.Select(i => i.InlineText)); }
            set { SetInlines(value); SetValue(TextProperty, value ?? ""); }
        }

        public System.Windows.Documents.InlineCollection Inlines { get; private set; }
        /// <summary>
        /// The font and line properties are plain properties here, unlike the dependency properties
        /// in Silverlight, so setting them invalidates no layout: DesiredSize can go stale while
        /// ActualWidth and ActualHeight follow at once through IntrinsicSize.
        /// </summary>
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontSource FontSource { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public Brush Foreground { get; set; }
        public LineStackingStrategy LineStackingStrategy { get; set; }
        public double LineHeight { get; set; }

        void CheckFont()
        {
            if (FontSource != null && !FontSource.IsValid) throw new ArgumentException("The font source is not a valid font.");
        }

        /// <summary>
        /// A fixed value, the font size, while Silverlight measures the baseline from the font.
        /// </summary>
        public double BaselineOffset { get { CheckFont(); return FontSize; } }

        /// <summary>
        /// Lines break only at '\n'; Silverlight's TextBlock also has TextWrapping and
        /// TextTrimming, which are missing here, so a set Width never wraps the text.
        /// </summary>
        internal override Size? IntrinsicSize
        {
            get
            {
                CheckFont();
                double width = 0, height = 0, line = 0, lineSize = 0;
                Action endLine = () =>
                {
                    width = Math.Max(width, line);
                    height += LineStackingStrategy == LineStackingStrategy.BlockLineHeight && LineHeight > 0 ? LineHeight : 1.2 * (lineSize > 0 ? lineSize : FontSize);
                    line = lineSize = 0;
                };
                foreach (var run in Inlines)
                {
                    double size = double.IsNaN(run.FontSize) ? FontSize : run.FontSize;
                    foreach (char c in run.InlineText ?? "")
                    {
                        if (c == '\n') { endLine(); continue; }
                        line += 0.5 * size;
                        lineSize = Math.Max(lineSize, size);
                    }
                }
                endLine();
                return new Size(width, height);
            }
        }

        protected override Size MeasureOverride(Size availableSize) { return IntrinsicSize.Value; }
    }

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    // Typed text replaces the selection (after SelectAll) or is appended.
    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata("", OnTextChanged));

        bool _allSelected;

        static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tb = (TextBox)d;
            if (tb.TextChanged != null) tb.TextChanged(tb, new TextChangedEventArgs { OriginalSource = tb });
        }

        public string Text { get { return (string)GetValue(TextProperty) ?? ""; } set { SetValue(TextProperty, value); } }
        public event TextChangedEventHandler TextChanged;
        public void SelectAll() { _allSelected = true; }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            Text = _allSelected ? e.Text : Text + e.Text;
            _allSelected = false;
        }
    }

    /// <summary>
    /// Measures as an empty element unless Width and Height are set, since Source is never read for
    /// size; Silverlight sizes an Image from its decoded source and its Stretch.
    /// </summary>
    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        protected virtual void OnClick() { if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this }); }
        internal void PerformClick() { if (IsEnabled) OnClick(); }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false));
        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }
        /// <summary>
        /// There is no IsThreeState here, so a click never gives null; Silverlight's ToggleButton
        /// can step through null when IsThreeState is true, and it also raises Checked and
        /// Unchecked.
        /// </summary>
        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }
}

namespace System.Windows.Documents
{
    public abstract class Inline : DependencyObject
    {
        protected Inline() { FontSize = double.NaN; }
        // NaN: the TextBlock's own size.
        public double FontSize { get; set; }
        internal virtual string InlineText { get { return ""; } }
    }

    public sealed class Run : Inline
    {
        public string Text { get; set; }
        internal override string InlineText { get { return Text; } }
    }

    public sealed class InlineCollection : Collection<Inline>
    {
        readonly TextBlock _owner;
        internal InlineCollection(TextBlock owner) { _owner = owner; }
        protected override void InsertItem(int index, Inline item) { base.InsertItem(index, item); _owner.InvalidateMeasure(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); _owner.InvalidateMeasure(); }
        protected override void ClearItems() { base.ClearItems(); _owner.InvalidateMeasure(); }
    }
}

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        protected Shape() { StrokeThickness = 1; StrokeMiterLimit = 10; StrokeDashArray = new DoubleCollection(); }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
        public double StrokeDashOffset { get; set; }
        public PenLineCap StrokeStartLineCap { get; set; }
        public PenLineCap StrokeEndLineCap { get; set; }
        public PenLineJoin StrokeLineJoin { get; set; }
        public double StrokeMiterLimit { get; set; }
    }

    /// <summary>
    /// Measures as empty unless Width and Height are set; Silverlight's Path takes its size from
    /// the bounds of Data and the stroke.
    /// </summary>
    public sealed class Path : Shape
    {
        public Geometry Data { get; set; }
    }

    /// <summary>
    /// Silverlight's Rectangle also has RadiusX and RadiusY, which are missing here.
    /// </summary>
    public sealed class Rectangle : Shape { }
}
