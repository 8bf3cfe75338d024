using System.Windows;

// Default styles of the custom controls are in Themes/Generic.xaml of this assembly; there are
// no theme-specific dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
