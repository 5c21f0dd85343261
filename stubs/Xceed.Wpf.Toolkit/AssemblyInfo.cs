// Stand-in for Extended.Wpf.Toolkit (not served): maps the XAML namespace the program's views declare
// (xmlns:xctk) to the controls of this library.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]
