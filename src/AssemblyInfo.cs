using System.Windows;

// Generic.xaml in this assembly holds the default styles that each control's DefaultStyleKey looks up.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
