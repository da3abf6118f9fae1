// Stand-in for the Silverlight 5 runtime: the XAML that themes/generic.xaml uses (XamlReader, Style,
// Setter, ControlTemplate, DataTemplate, {Binding}, {TemplateBinding}) and default-style lookup.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
    public abstract class SetterBase { }

    public sealed class SetterBaseCollection : Collection<SetterBase> { }

    public sealed class Setter : SetterBase
    {
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Silverlight's Style also has BasedOn and IsSealed; here a style applies only its own
    /// setters, in order.
    /// </summary>
    public sealed class Style
    {
        public Style() { Setters = new SetterBaseCollection(); }
        public Type TargetType { get; set; }
        public SetterBaseCollection Setters { get; private set; }

        internal void ApplyTo(DependencyObject target)
        {
            foreach (Setter s in Setters) target.SetStyleValue(s.Property, s.Value);
        }
    }

    public abstract class FrameworkTemplate
    {
        internal XElement Root;
        internal Assembly LocalAssembly;

        internal object Instantiate(DependencyObject templatedParent, Dictionary<string, object> names)
        {
            return Root == null ? null : new Markup.XamlBuilder(LocalAssembly, templatedParent, names).Create(Root);
        }
    }

    public sealed class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    public sealed class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent() { return (DependencyObject)Instantiate(null, new Dictionary<string, object>()); }
    }
}

namespace System.Windows.Markup
{
    public static class XamlReader
    {
        static readonly Dictionary<Assembly, ResourceDictionary> _themes = new Dictionary<Assembly, ResourceDictionary>();

        public static object Load(string xaml)
        {
            return Load(xaml, Assembly.GetCallingAssembly());
        }

        static object Load(string xaml, Assembly local)
        {
            var doc = XDocument.Parse(xaml);
            return new XamlBuilder(local, null, new Dictionary<string, object>()).Create(doc.Root);
        }

        // The style keyed by the type in that type's assembly's embedded themes/generic.xaml.
        internal static Style FindDefaultStyle(Type type)
        {
            if (type == null) return null;
            ResourceDictionary theme;
            lock (_themes)
            {
                if (!_themes.TryGetValue(type.Assembly, out theme))
                {
                    var name = type.Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("generic.xaml", StringComparison.OrdinalIgnoreCase));
                    if (name != null)
                        using (var reader = new StreamReader(type.Assembly.GetManifestResourceStream(name)))
                            theme = Load(reader.ReadToEnd(), type.Assembly) as ResourceDictionary;
                    _themes[type.Assembly] = theme;
                }
            }
            return theme == null ? null : theme[type] as Style;
        }
    }

    internal class XamlBuilder
    {
        const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes", "System.Windows.Media", "System.Windows.Documents", "System.Windows.Data" };

        readonly Assembly _local;
        readonly DependencyObject _templatedParent;
        readonly Dictionary<string, object> _names;

        internal XamlBuilder(Assembly local, DependencyObject templatedParent, Dictionary<string, object> names)
        {
            _local = local;
            _templatedParent = templatedParent;
            _names = names;
        }

        Type ResolveType(XElement scope, XName name)
        {
            var ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                var parts = ns.Substring(14).Split(';');
                var asm = _local;
                if (parts.Length > 1)
                {
                    var asmName = parts[1].Substring(parts[1].IndexOf('=') + 1);
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName) ?? Assembly.Load(asmName);
                }
                var t = asm.GetType(parts[0] + "." + name.LocalName);
                if (t != null) return t;
            }
            else
            {
                foreach (var n in PresentationNamespaces)
                {
                    var t = typeof(UIElement).Assembly.GetType(n + "." + name.LocalName);
                    if (t != null) return t;
                }
            }
            throw new InvalidOperationException("Unknown XAML type " + name);
        }

        Type ResolveTypeName(XElement scope, string qualified)
        {
            int i = qualified.IndexOf(':');
            var ns = i < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(qualified.Substring(0, i));
            return ResolveType(scope, ns + qualified.Substring(i + 1));
        }

        internal object Create(XElement el)
        {
            var type = ResolveType(el, el.Name);
            if (type == typeof(ControlTemplate) || type == typeof(DataTemplate))
            {
                var template = (FrameworkTemplate)Activator.CreateInstance(type);
                template.Root = el.Elements().FirstOrDefault();
                template.LocalAssembly = _local;
                var target = el.Attribute("TargetType");
                if (target != null) ((ControlTemplate)template).TargetType = ResolveTypeName(el, target.Value);
                return template;
            }
            if (type == typeof(Style))
            {
                var style = new Style { TargetType = ResolveTypeName(el, el.Attribute("TargetType").Value) };
                foreach (var s in el.Elements())
                {
                    var dp = DependencyProperty.Find(style.TargetType, s.Attribute("Property").Value);
                    var v = s.Attribute("Value");
                    var ve = s.Elements().FirstOrDefault(e => e.Name.LocalName == "Setter.Value");
                    style.Setters.Add(new Setter { Property = dp, Value = v != null ? ConvertString(el, v.Value, dp.PropertyType) : Create(ve.Elements().First()) });
                }
                return style;
            }

            var obj = Activator.CreateInstance(type, true);
            foreach (var a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration || (a.Name.NamespaceName == XamlNs && a.Name.LocalName == "Key")) continue;
                if (a.Name.LocalName == "Name")
                {
                    _names[a.Value] = obj;
                    var fe = obj as FrameworkElement;
                    if (fe != null) fe.Name = a.Value;
                    continue;
                }
                SetProperty(el, obj, a.Name.LocalName, a.Value);
            }
            foreach (var c in el.Elements())
            {
                var local = c.Name.LocalName;
                // A property element assigns only its first child to the property, unlike
                // Silverlight, which adds every child to a collection property such as
                // Grid.RowDefinitions.
                if (local.Contains('.'))
                    SetProperty(el, obj, local.Substring(local.IndexOf('.') + 1), Create(c.Elements().First()));
                else
                    AddChild(el, c, obj, Create(c));
            }
            var text = string.Concat(el.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
            if (text.Length > 0) AddChild(el, null, obj, text);
            return obj;
        }

        /// <summary>
        /// Only resource dictionaries, panels and TextBlock handle children specially; any other
        /// parent gets the child through a property named Content, whereas Silverlight uses the
        /// type's declared content property, such as Child on Border or Items on ItemsControl.
        /// </summary>
        void AddChild(XElement scope, XElement childXml, object parent, object child)
        {
            if (parent is ResourceDictionary)
            {
                var key = childXml.Attribute(XName.Get("Key", XamlNs));
                var style = child as Style;
                ((ResourceDictionary)parent)[key != null ? (object)key.Value : style.TargetType] = child;
            }
            else if (parent is Panel) ((Panel)parent).Children.Add((UIElement)child);
            else if (parent is TextBlock)
            {
                if (child is string) ((TextBlock)parent).Text = (string)child;
                else ((TextBlock)parent).Inlines.Add((Inline)child);
            }
            else SetProperty(scope, parent, "Content", child);
        }

        void SetProperty(XElement scope, object obj, string name, object value)
        {
            var owner = obj.GetType();
            int dot = name.IndexOf('.');
            if (dot >= 0)
            {
                owner = ResolveTypeName(scope, name.Substring(0, dot));
                name = name.Substring(dot + 1);
            }
            var dp = DependencyProperty.Find(owner, name);
            var text = value as string;
            // Any value starting with a brace is taken as a markup extension; one that
            // ParseBinding does not know, such as {StaticResource}, is dropped without error here,
            // while Silverlight resolves it. A binding on an object that is not a FrameworkElement
            // is dropped as well.
            if (text != null && text.StartsWith("{"))
            {
                var binding = ParseBinding(text);
                if (binding != null && dp != null && obj is FrameworkElement) ((FrameworkElement)obj).SetBinding(dp, binding);
                return;
            }
            if (dp != null)
            {
                ((DependencyObject)obj).SetValue(dp, text != null ? ConvertString(scope, text, dp.PropertyType) : value);
                return;
            }
            var p = obj.GetType().GetProperty(name);
            if (p == null) throw new InvalidOperationException("Unknown XAML property " + name + " on " + obj.GetType());
            p.SetValue(obj, text != null ? ConvertString(scope, text, p.PropertyType) : value, null);
        }

        // {Binding Path}, {Binding Path=..., StringFormat=...} and {TemplateBinding Property}.
        Binding ParseBinding(string text)
        {
            var body = text.Trim('{', '}').Trim();
            int sp = body.IndexOf(' ');
            var kind = sp < 0 ? body : body.Substring(0, sp);
            var binding = new Binding();
            foreach (var part in (sp < 0 ? "" : body.Substring(sp + 1)).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                int eq = part.IndexOf('=');
                var key = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                var val = eq < 0 ? part : part.Substring(eq + 1).Trim();
                if (key == "Path") binding.Path = new PropertyPath(val);
                else if (key == "StringFormat") binding.StringFormat = val.Trim('\'');
            }
            if (kind == "TemplateBinding")
            {
                if (_templatedParent == null) return null;
                binding.Source = _templatedParent;
            }
            else if (kind != "Binding") return null;
            return binding;
        }

        object ConvertString(XElement scope, string s, Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(object) || t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(double)) return s == "Auto" ? double.NaN : double.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(Type)) return ResolveTypeName(scope, s);
            if (t == typeof(Color)) return ParseColor(s);
            if (typeof(Brush).IsAssignableFrom(t)) return new SolidColorBrush(ParseColor(s));
            if (t == typeof(FontFamily)) return new FontFamily(s);
            return TypeDescriptor.GetConverter(t).ConvertFromInvariantString(s);
        }

        static Color ParseColor(string s)
        {
            if (s.StartsWith("#"))
            {
                uint v = uint.Parse(s.Substring(1), NumberStyles.HexNumber);
                if (s.Length == 7) v |= 0xFF000000;
                return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            }
            return (Color)typeof(Colors).GetProperty(s).GetValue(null, null);
        }
    }
}
