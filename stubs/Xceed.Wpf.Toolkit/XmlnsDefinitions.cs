// Stand-in for the Xceed WPF Toolkit (not served): maps the toolkit's XAML namespace to the stand-in classes.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
