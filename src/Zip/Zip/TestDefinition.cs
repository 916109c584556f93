namespace PriviTro.Zip.Zip
{
	/// <summary>
	/// The operation in progress when testing an archive.
	/// </summary>
	public enum TestOperation
	{
		/// <summary>
		/// Setting up testing.
		/// </summary>
		Initialising,

		/// <summary>
		/// Testing an individual entry's header.
		/// </summary>
		EntryHeader,

		/// <summary>
		/// Testing an individual entry's data.
		/// </summary>
		EntryData,

		/// <summary>
		/// Testing an individual entry has completed.
		/// </summary>
		EntryComplete,

		/// <summary>
		/// Running miscellaneous tests.
		/// </summary>
		MiscellaneousTests,

		/// <summary>
		/// Testing is complete.
		/// </summary>
		Complete,
	}

	/// <summary>
	/// The strategy to apply when testing an archive.
	/// </summary>
	public enum TestStrategy
	{
		/// <summary>
		/// Stop at the first error found.
		/// </summary>
		FindFirstError,

		/// <summary>
		/// Find all possible errors.
		/// </summary>
		FindAllErrors,
	}

    /// <summary>
	/// Status returned returned by <see cref="ZipFile.TestArchive()">test archive</see> method
	/// </summary>
	public delegate void ZipTestResultHandler(TestStatus status, string message);
}
