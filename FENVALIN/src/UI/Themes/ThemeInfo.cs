using System.Windows;

// The theme styles of DarkDialogWindow, WaitingPanel and PathIcon live in Themes/Generic.xaml of this
// assembly; there are no per-theme dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
