using System.Reflection;

// The version the add-in reports to the server, and the one named by the resource locators of
// the generated window code (EditConfigEntryWindow, InputPromptWindow: /PrilaNex.net;V2.18.5.0;component/...).
[assembly: AssemblyVersion("2.18.5.0")]
[assembly: AssemblyTitle("PrilaNex.net")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PrilaNex.Tests")]
