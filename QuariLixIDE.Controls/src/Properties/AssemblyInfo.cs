using System.Windows;

// The controls' default styles are in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

// The tests of the parts that run without WPF.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("IdeControls.Tests")]
