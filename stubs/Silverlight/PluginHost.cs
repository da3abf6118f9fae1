// Not a Silverlight API: the host side of the stand-in, doing the plug-in's part for programs and
// tests. It sets the window size, lays RootVisual out and runs the dispatcher until nothing is
// left (bounded), delivers mouse, wheel, key, text and click input, and keeps what was printed.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace System.Windows
{
    public static class PluginHost
    {
        public static readonly List<UIElement> PrintedPages = new List<UIElement>();
        public static string PrintedDocumentName;

        // Starts a new plug-in instance with an empty dispatcher queue, nothing focused and the given window size.
        public static Application Start(double width, double height)
        {
            Threading.Dispatcher.Main.Queue.Clear();
            FocusManager.SetFocus(null);
            Keyboard.Modifiers = ModifierKeys.None;
            var app = new Application();
            Resize(width, height);
            return app;
        }

        public static void Resize(double width, double height)
        {
            var c = Application.Current.Host.Content;
            c.ActualWidth = width;
            c.ActualHeight = height;
            c.RaiseResized();
            if (Application.Current.RootVisual != null) Application.Current.RootVisual.InvalidateMeasure();
        }

        // Lays out and runs queued dispatcher work until both are idle; returns the steps taken.
        public static int Run(int maxSteps = 10000)
        {
            var queue = Threading.Dispatcher.Main.Queue;
            int steps = 0;
            for (; steps < maxSteps; steps++)
            {
                if (LayoutManager.Dirty) LayoutManager.Update();
                else if (queue.Count > 0) queue.Dequeue()();
                else break;
            }
            return steps;
        }

        static T Mouse<T>(UIElement target, Point position, ModifierKeys modifiers) where T : MouseEventArgs, new()
        {
            Keyboard.Modifiers = modifiers;
            return new T { RootPosition = target.TransformToVisual(null).Transform(position) };
        }

        // position is in the target's own coordinates.
        public static void MouseDown(UIElement target, Point position, ModifierKeys modifiers = ModifierKeys.None)
        {
            LayoutManager.Bubble(target, e => e.Handlers("MouseLeftButtonDown"), Mouse<MouseButtonEventArgs>(target, position, modifiers));
            Keyboard.Modifiers = ModifierKeys.None;
        }

        public static void MouseMove(UIElement target, Point position)
        {
            LayoutManager.Bubble(target, e => e.Handlers("MouseMove"), Mouse<MouseEventArgs>(target, position, ModifierKeys.None));
        }

        public static void MouseUp(UIElement target, Point position)
        {
            LayoutManager.Bubble(target, e => e.Handlers("MouseLeftButtonUp"), Mouse<MouseButtonEventArgs>(target, position, ModifierKeys.None));
        }

        public static void MouseWheel(UIElement target, Point position, int delta)
        {
            var args = Mouse<MouseWheelEventArgs>(target, position, ModifierKeys.None);
            args.Delta = delta;
            LayoutManager.Bubble(target, e => e.Handlers("MouseWheel"), args);
        }

        public static void KeyDown(UIElement target, Key key, ModifierKeys modifiers = ModifierKeys.None)
        {
            Keyboard.Modifiers = modifiers;
            var args = new KeyEventArgs { Key = key };
            LayoutManager.Bubble(target, e => e.Handlers("KeyDown"), args, e => { var c = e as Control; if (c != null) c.RaiseOnKeyDown(args); });
            Keyboard.Modifiers = ModifierKeys.None;
        }

        // Focuses the control and types the text into it.
        public static void Type(Control target, string text)
        {
            target.Focus();
            var args = new TextCompositionEventArgs { Text = text };
            target.RaiseOnTextInput(args);
        }

        public static void Focus(Control target) { target.Focus(); }

        public static void Click(ButtonBase button) { button.PerformClick(); }

        // The undecoded bytes that were given to a bitmap's SetSource.
        public static byte[] GetSourceBytes(BitmapSource bitmap) { return bitmap.Bytes; }

        // The element and all its descendants in the element tree, depth first.
        public static IEnumerable<UIElement> Descendants(UIElement element)
        {
            return element.VisualChildren.SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }
    }
}
