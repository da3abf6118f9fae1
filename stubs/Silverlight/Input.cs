// Stand-in for the Silverlight 5 runtime: mouse, keyboard, text and focus input (System.Windows.Input).
// The events are delivered by PluginHost.
namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        internal Point RootPosition;
        public bool Handled { get; set; }

        // The position relative to the given element (null: the root visual).
        public Point GetPosition(UIElement relativeTo)
        {
            return relativeTo == null ? RootPosition : relativeTo.TransformToVisual(null).Inverse.Transform(RootPosition);
        }
    }

    public class MouseButtonEventArgs : MouseEventArgs { }

    public class MouseWheelEventArgs : MouseEventArgs
    {
        public int Delta { get; internal set; }
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public bool Handled { get; set; }
    }

    public class TextCompositionEventArgs : RoutedEventArgs
    {
        public string Text { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public delegate void MouseWheelEventHandler(object sender, MouseWheelEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
    public delegate void TextCompositionEventHandler(object sender, TextCompositionEventArgs e);

    /// <summary>
    /// Fewer keys than Silverlight's Key, which also has F1 to F12, the number-pad keys and the
    /// arithmetic keys and gives Unknown the value 255; here Unknown is simply the value after Z.
    /// </summary>
    public enum Key
    {
        None, Back, Tab, Enter, Shift, Ctrl, Alt, CapsLock, Escape, Space, PageUp, PageDown, End, Home,
        Left, Up, Right, Down, Insert, Delete,
        D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Unknown
    }

    [Flags]
    public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4, Windows = 8, Apple = 8 }

    public static class Keyboard
    {
        public static ModifierKeys Modifiers { get; internal set; }
    }

    public sealed class Cursor { }

    public static class Cursors
    {
        public static readonly Cursor Hand = new Cursor();
    }

    public static class FocusManager
    {
        static System.Windows.Controls.Control _focused;

        internal static void SetFocus(System.Windows.Controls.Control c)
        {
            if (_focused == c) return;
            var old = _focused;
            _focused = c;
            if (old != null) LayoutManager.Invoke(old.Handlers("LostFocus"), old, new RoutedEventArgs { OriginalSource = old });
            if (c != null) LayoutManager.Invoke(c.Handlers("GotFocus"), c, new RoutedEventArgs { OriginalSource = c });
        }
    }
}
