namespace PrilaNex.Tests
{
    /// <summary>The role a file of a test case's folder plays: read by the run, the workbook run, a result to compare, or none.</summary>
    public enum FileType
    {
        Input,
        Output,
        Test,
        Ignore,
    }

    /// <summary>The outcome of a test case or of one of its results.</summary>
    public enum TestRunStatus
    {
        NotRun,
        Passed,
        Failed,
    }
}
