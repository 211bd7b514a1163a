using System.Reflection;

// The version the add-in reports to the server, and the one named by the resource locators of
// the generated window code (EditConfigEntryWindow, InputPromptWindow: /PrilaNex.net;V2.18.5.0;component/...).
[assembly: AssemblyVersion("2.18.5.0")]
[assembly: AssemblyTitle("PrilaNex.net")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PrilaNex.Tests")]
// Default styles of the add-in's own controls (RefEditTextBox) are in Themes/Generic.xaml.
[assembly: System.Windows.ThemeInfo(System.Windows.ResourceDictionaryLocation.None, System.Windows.ResourceDictionaryLocation.SourceAssembly)]
