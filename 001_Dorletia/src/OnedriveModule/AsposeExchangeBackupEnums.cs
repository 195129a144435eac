namespace Dorletia.OnedriveModule
{
    /// <summary>
	/// Specifies restore type
	/// </summary>
	public enum RestoreType
	{
		/// <summary>
		/// Restore operation will restore user's mail items directly to target mailbox.
		/// </summary>
		SingleItems,

		/// <summary>
		/// Restore operation will re-create source subfolders structure and restore user's mail items to target folder.
		/// Existing items in target mailbox won't be updated (ignored by destination server).
		/// </summary>
		BuildFullCopy,

		/// <summary>
		/// Restore operation will restore user's mail items to target folder.
		/// Existing items in target mailbox won't be updated (ignored by destination server).
		/// </summary>
		BuildSingleCopy
	}

	/// <summary>
	/// Specifies Exchange backup's file format
	/// </summary>
	public enum ExchangeFileFormat
	{
		/// <summary>
		/// Autotmatic file format detection
		/// </summary>
		NotSpecified = -1,

		UNDEFINED = NotSpecified,

		/// <summary>
		/// PST file format.
		/// </summary>
		PST,

		/// <summary>
		/// EML file format.
		/// </summary>
		EML
	}
}
