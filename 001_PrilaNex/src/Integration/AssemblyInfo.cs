// The web server and the runner read DotNetModuleInfo._info (internal) when they save plug-in metadata.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ActivityRunner")]
[assembly: InternalsVisibleTo("PrilaNex.Web")]
