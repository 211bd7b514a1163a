// The kinds of a .NET plug-in procedure's inputs and outputs, as 001 Plugins/* set them from the
// property types and 001 ProcRunner.cs reads them.
namespace PrilaNex.Plugins
{
    public enum DotNetProcInputType
    {
        Boolean,
        Number,
        Date,
        Text,
        FilePath,
        FilePathList,
        TextList,
        Table,
    }

    public enum DotNetProcOutputType
    {
        Boolean,
        Number,
        Date,
        Text,
        FilePath,
        FilePathList,
        Table,
    }
}
