// The engine stand-in (stubs/PrilaNexEngine) implements engine functions whose signatures name
// the add-in's internal types (FileAccessPurpose...), as the native engine's do.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PrilaNex.Engine")]
