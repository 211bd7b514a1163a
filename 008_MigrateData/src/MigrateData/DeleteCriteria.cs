namespace MigrateData
{
	/// <summary>
	/// A table's delete rule in the config (deleteCriteria attribute). CopyTable deletes target rows
	/// the source lacks for every rule but None; NotInSourceBatches limits that to the batches the
	/// source holds.
	/// </summary>
	public enum DeleteCriteria
	{
		None,
		NotInSource,
		NotInSourceBatches,
		OnlySourceRecords,
	}
}
