// Stand-in for Xamarin.Forms.Xaml: builds a page's tree from its .xaml at InitializeComponent. It applies the
// attributes it models (text properties, x:Name, events) and skips the rest (bindings, styles, templates, definitions).
using System;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms
{
    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => element.Names.TryGetValue(name, out object found) ? (T)found : default(T);
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// The argument is ignored and no XamlCompilationOptions property is exposed, unlike
        /// Xamarin.Forms, whose attribute keeps the value.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { }
    }

    public static class Extensions
    {
        static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly XNamespace forms = "http://xamarin.com/schemas/2014/forms";

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : Element
        {
            using (var stream = callingType.Assembly.GetManifestResourceStream(callingType.FullName + ".xaml"))
                Load(view, XElement.Load(stream), view);
            return view;
        }

        static void Load(Element target, XElement node, Element root)
        {
            foreach (XAttribute attribute in node.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name.Namespace == x && name == "Name")
                {
                    root.Names[attribute.Value] = target;
                    target.StyleId = attribute.Value;
                }
                if (attribute.Name.Namespace != XNamespace.None || name.Contains(".") || attribute.Value.StartsWith("{"))
                    continue;
                PropertyInfo property = target.GetType().GetProperty(name);
                if (property?.PropertyType == typeof(string))
                    property.SetValue(target, attribute.Value);
                EventInfo handler = target.GetType().GetEvent(name);
                handler?.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, root, attribute.Value));
            }
            foreach (XElement child in node.Elements())
            {
                if (child.Name.LocalName.EndsWith(".Content"))
                    foreach (XElement content in child.Elements())
                        Add(target, content, root);
                else
                    Add(target, child, root);
            }
        }

        static void Add(Element parent, XElement node, Element root)
        {
            // Elements outside the Xamarin.Forms namespace, or with no matching type in it, are
            // dropped together with their subtree. Real XAML loading resolves types from other
            // namespaces and throws for an unknown one.
            Type type = node.Name.Namespace == forms ? typeof(Element).Assembly.GetType("Xamarin.Forms." + node.Name.LocalName) : null;
            if (type == null)
                return;
            var child = (View)Activator.CreateInstance(type);
            Load(child, node, root);
            if (parent is Layout<View> layout)
                layout.Children.Add(child);
            else
                parent.GetType().GetProperty("Content").SetValue(parent, child);
        }
    }
}
