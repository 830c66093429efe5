// Stand-in for Xamarin.Forms' XAML build step (XamlG): for each .xaml it gives the x:Class its base type,
// a field for each x:Name and InitializeComponent, which loads the .xaml at run time.
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace Xamarin.Forms.Build.Tasks
{
    [Generator]
    public class XamlGenerator : IIncrementalGenerator
    {
        static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2009/xaml";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var xamlFiles = context.AdditionalTextsProvider.Where(file => file.Path.EndsWith(".xaml"));
            context.RegisterSourceOutput(xamlFiles, (output, file) =>
            {
                XElement root = XElement.Parse(file.GetText().ToString());
                string xClass = (string)root.Attribute(x + "Class");
                int dot = xClass.LastIndexOf('.');
                string name = xClass.Substring(dot + 1);
                var code = new StringBuilder();
                code.AppendLine($"namespace {xClass.Substring(0, dot)}\n{{\n    partial class {name} : global::Xamarin.Forms.{root.Name.LocalName}\n    {{");
                var named = root.Descendants().Where(e => e.Attribute(x + "Name") != null).ToList();
                // Each named element's type is written as Xamarin.Forms plus its tag name,
                // whatever its XML namespace; Xamarin.Forms' XamlG resolves the type from the
                // element's xmlns.
                foreach (XElement e in named)
                    code.AppendLine($"        private global::Xamarin.Forms.{e.Name.LocalName} {(string)e.Attribute(x + "Name")};");
                code.AppendLine($"        private void InitializeComponent()\n        {{\n            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof({name}));");
                foreach (XElement e in named)
                    code.AppendLine($"            {(string)e.Attribute(x + "Name")} = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.{e.Name.LocalName}>(this, \"{(string)e.Attribute(x + "Name")}\");");
                code.AppendLine("        }\n    }\n}");
                output.AddSource(name + ".xaml.g.cs", code.ToString());
            });
        }
    }
}
