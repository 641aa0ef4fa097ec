// Stand-in for HelixToolkit.Wpf (3D toolkit on WPF, not served): maps its XAML namespace to this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]
