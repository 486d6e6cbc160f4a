// Stand-in for the Silverlight runtime's XAML parser: Application.LoadComponent builds a component's tree from its
// embedded XAML (elements, attribute values, attached properties, property elements, content, names and events).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace System.Windows
{
    internal class XamlLoader
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes",
        };

        private readonly object _root;
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();
        private readonly List<Action> _afterwards = new List<Action>();

        internal XamlLoader(object root)
        {
            _root = root;
            if (root is FrameworkElement element) element.NameScope = _names;
        }

        internal void Load(Stream xaml)
        {
            Apply(_root, XDocument.Load(xaml).Root);
            _afterwards.ForEach(a => a());
        }

        private object Create(XElement element)
        {
            object created = Activator.CreateInstance(TypeOf(element.Name));
            Apply(created, element);
            return created;
        }

        private Type TypeOf(XName name)
        {
            string ns = name.NamespaceName;
            if (!ns.StartsWith("clr-namespace:"))
            {
                return PresentationNamespaces.Select(n => typeof(UIElement).Assembly.GetType(n + "." + name.LocalName)).First(t => t != null);
            }
            Assembly own = _root.GetType().Assembly;
            AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(own);
            IEnumerable<Assembly> assemblies = new[] { own }.Concat(own.GetReferencedAssemblies().Select(context.LoadFromAssemblyName));
            return assemblies.Select(a => a.GetType(ns.Substring(14).Split(';')[0] + "." + name.LocalName)).First(t => t != null);
        }

        private void Apply(object target, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName, value = attribute.Value;
                if (attribute.Name.Namespace == Xaml)
                {
                    if (name == "Name") Register(value, target);
                }
                else if (name == "Storyboard.TargetName")
                {
                    _afterwards.Add(() => Storyboard.SetTarget((Timeline)target, (DependencyObject)_names[value]));
                }
                else if (name.Contains('.'))
                {
                    MethodInfo set = TypeOf(XName.Get(name.Split('.')[0])).GetMethod("Set" + name.Split('.')[1]);
                    set.Invoke(null, new[] { target, Convert(value, set.GetParameters()[1].ParameterType) });
                }
                else if (target.GetType().GetEvent(name) is EventInfo handled)
                {
                    MethodInfo handler = _root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    handled.AddEventHandler(target, Delegate.CreateDelegate(handled.EventHandlerType, _root, handler));
                }
                else
                {
                    PropertyInfo property = target.GetType().GetProperty(name);
                    property.SetValue(target, Convert(value, property.PropertyType));
                }
            }
            foreach (XElement child in element.Elements())
            {
                string name = child.Name.LocalName;
                if (!name.Contains('.'))
                {
                    // Silverlight places an unwrapped child by the type's ContentProperty
                    // attribute. This stub tries a property named Content and otherwise adds to
                    // Children, so a content property with another name gets no child here.
                    AddTo(target, "Content", Create(child));
                    continue;
                }
                PropertyInfo property = target.GetType().GetProperty(name.Split('.')[1]);
                foreach (XElement item in child.Elements())
                {
                    object value = Create(item);
                    if (property.CanWrite) property.SetValue(target, value);
                    else if (property.GetValue(target) is ResourceDictionary resources) resources.Add((string)item.Attribute(Xaml + "Key") ?? (string)item.Attribute(Xaml + "Name"), value);
                    else AddTo(property.GetValue(target), null, value);
                }
            }
        }

        /// <summary>Sets the named content property when the type has it, else adds to its Children (or to the collection itself).</summary>
        private static void AddTo(object target, string name, object value)
        {
            PropertyInfo content = name == null ? null : target.GetType().GetProperty(name);
            if (content != null)
            {
                content.SetValue(target, value);
                return;
            }
            object collection = name == null ? target : target.GetType().GetProperty("Children").GetValue(target);
            collection.GetType().GetMethod("Add").Invoke(collection, new[] { value });
        }

        private void Register(string name, object target)
        {
            _names[name] = target;
            if (target is DependencyObject named) named.XName = name;
        }

        private static object Convert(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // The real XAML parser rejects a number it can't parse. This stub turns each such
            // piece into 0 and carries on.
            double[] numbers = value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0).ToArray();
            switch (type.Name)
            {
                case "String":
                case "Object":
                    return value;
                case "Thickness":
                    return numbers.Length == 1 ? new Thickness(numbers[0]) : new Thickness(numbers[0], numbers[1], numbers[2], numbers[3]);
                case "Point":
                    return new Point(numbers[0], numbers[1]);
                case "Rect":
                    return new Rect(numbers[0], numbers[1], numbers[2], numbers[3]);
                case "PointCollection":
                    PointCollection points = new PointCollection();
                    for (int i = 0; i + 1 < numbers.Length; i += 2) points.Add(new Point(numbers[i], numbers[i + 1]));
                    return points;
                case "Brush":
                    return new SolidColorBrush((Color)Convert(value, typeof(Color)));
                case "Color":
                    // Silverlight reads "#RRGGBB" as fully opaque. Here the hex is read as one
                    // number, so a six-digit colour gets alpha 0 and only "#AARRGGBB" keeps its
                    // alpha.
                    if (!value.StartsWith("#")) return typeof(Colors).GetProperty(value).GetValue(null);
                    uint argb = uint.Parse(value.Substring(1), NumberStyles.HexNumber);
                    return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
                case "Duration":
                    // Silverlight also accepts "Automatic" and "Forever" as durations.
                    // TimeSpan.Parse throws on both.
                    return (Duration)TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                case "GridLength":
                    return value == "Auto" ? GridLength.Auto : new GridLength(numbers[0]);
                case "FontWeight":
                    return typeof(FontWeights).GetProperty(value).GetValue(null);
                case "PropertyPath":
                    return new PropertyPath(value);
            }
            return type.IsEnum ? Enum.Parse(type, value) : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
