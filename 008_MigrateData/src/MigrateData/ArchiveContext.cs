namespace MigrateData
{
	/// <summary>
	/// An operation that reads (import) or writes (export) a zip archive at ArchivePath.
	/// </summary>
	public interface ArchiveContext
	{
		bool ArchiveIsInput { get; }
		string ArchivePath { get; set; }
	}
}
