// Stand-in for the vendor's core control library (C1.Silverlight): the editable combo box, the
// mouse helper, template checks and the small extensions the viewer calls, written from their callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace C1.Silverlight
{
    public class PropertyChangedEventArgs<T> : EventArgs
    {
        public T OldValue { get; set; }
        public T NewValue { get; set; }
    }

    public class MouseDragEventArgs : EventArgs
    {
        public MouseDragEventArgs(MouseEventArgs mouseEventArgs) { MouseEventArgs = mouseEventArgs; }
        public MouseEventArgs MouseEventArgs { get; private set; }
    }

    // Raises MouseDragMove while the left button is held and the mouse moves, and MouseDoubleClick
    // on two presses close in time and place (with the second press's arguments).
    public class C1MouseHelper
    {
        const int DoubleClickMilliseconds = 500;
        const double DoubleClickDistance = 4;
        bool _pressed;
        long _lastTime = long.MinValue;
        Point _lastPosition;

        public C1MouseHelper(UIElement element)
        {
            element.MouseLeftButtonDown += (s, e) =>
            {
                var p = e.GetPosition(null);
                long now = Environment.TickCount64;
                bool isDouble = now - _lastTime <= DoubleClickMilliseconds && Math.Abs(p.X - _lastPosition.X) <= DoubleClickDistance && Math.Abs(p.Y - _lastPosition.Y) <= DoubleClickDistance;
                _lastTime = isDouble ? long.MinValue : now;
                _lastPosition = p;
                _pressed = true;
                if (isDouble && MouseDoubleClick != null) MouseDoubleClick(s, e);
            };
            element.MouseLeftButtonUp += (s, e) => _pressed = false;
            element.MouseMove += (s, e) =>
            {
                if (_pressed && MouseDragMove != null) MouseDragMove(s, new MouseDragEventArgs(e));
            };
        }

        public event EventHandler<MouseDragEventArgs> MouseDragMove;
        public event MouseButtonEventHandler MouseDoubleClick;
    }

    public static class KeyboardUtil
    {
        public static bool Shift { get { return (Keyboard.Modifiers & ModifierKeys.Shift) != 0; } }
    }

    public static class ApplyTemplateHelper
    {
        // Appends a line to errors when a required part is missing or a part has the wrong type.
        public static void VerifyTemplateChild(Type type, string kind, string name, object value, bool required, ref string errors)
        {
            if (value == null)
            {
                if (required) errors += string.Format(CultureInfo.InvariantCulture, "Missing {0} '{1}'.\n", kind, name);
            }
            else if (!type.IsInstanceOfType(value))
            {
                errors += string.Format(CultureInfo.InvariantCulture, "The {0} '{1}' must be of type {2}.\n", kind, name, type.Name);
            }
        }
    }

    public static class C1Extensions
    {
        // Sets the binding's Source and its Path from a lambda such as root => root.Viewer.PageNumber.
        public static Binding From<T>(this Binding binding, T source, Expression<Func<T, object>> path)
        {
            var names = new List<string>();
            var e = path.Body;
            if (e is UnaryExpression) e = ((UnaryExpression)e).Operand;
            for (var m = e as MemberExpression; m != null; m = m.Expression as MemberExpression)
                names.Insert(0, m.Member.Name);
            binding.Source = source;
            binding.Path = new PropertyPath(string.Join(".", names));
            return binding;
        }

        public static GeneralTransform C1TransformToVisual(this UIElement element, UIElement visual)
        {
            return element.TransformToVisual(visual);
        }

        public static IEnumerable<FrameworkElement> GetAllParents(this FrameworkElement element)
        {
            for (var p = element.Parent as FrameworkElement; p != null; p = p.Parent as FrameworkElement)
                yield return p;
        }

        public static bool IsInVisualTree(this FrameworkElement element)
        {
            var root = Application.Current == null ? null : Application.Current.RootVisual;
            return root != null && (element == root || element.GetAllParents().Contains(root));
        }
    }

    // An editable combo box. Items are shown through ItemConverter (ConvertTo string), and typed
    // text (committed with Enter) is read through it (ConvertFrom). SelectedItemChanged is raised
    // only when the selected value really changes.
    public class C1ComboBox : Control
    {
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(C1ComboBox), new PropertyMetadata(null, OnSelectedItemChanged));

        readonly List<object> _items = new List<object>();
        IEnumerable _itemsSource;

        static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (C1ComboBox)d;
            c.Text = c.Show(e.NewValue);
            if (c.SelectedItemChanged != null) c.SelectedItemChanged(c, new PropertyChangedEventArgs<object> { OldValue = e.OldValue, NewValue = e.NewValue });
        }

        public IList<object> Items { get { return _items; } }

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                _itemsSource = value;
                _items.Clear();
                if (value != null) _items.AddRange(value.Cast<object>());
            }
        }

        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
        public bool IsEditable { get; set; }
        public TypeConverter ItemConverter { get; set; }
        public string Text { get; private set; }
        public event EventHandler<PropertyChangedEventArgs<object>> SelectedItemChanged;

        // The texts the drop-down shows for its items.
        public IEnumerable<string> ItemTexts { get { return _items.Select(Show); } }

        string Show(object item)
        {
            if (item == null) return "";
            return ItemConverter != null ? (string)ItemConverter.ConvertTo(null, CultureInfo.CurrentCulture, item, typeof(string)) : item.ToString();
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            if (IsEditable) Text = e.Text;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter && IsEditable)
                SelectedItem = ItemConverter != null ? ItemConverter.ConvertFrom(null, CultureInfo.CurrentCulture, Text) : Text;
        }
    }
}
