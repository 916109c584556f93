namespace PriviTro.Zip.Core
{
    using System;

	/// <summary>
	/// Delegate invoked during processing of files or directories
	/// </summary>
	public delegate void ProcessDirectoryHandler(object sender, DirectoryEventArgs e);

	/// <summary>
	/// Delegate invoked during processing of a file or directory
	/// </summary>
	/// <see cref="FileSystemScanner"/>
	/// <seealso cref="DirectoryEventArgs"/>
	public delegate void ProcessFileHandler(object sender, ScanEventArgs e);

	/// <summary>
	/// Delegate invoked when a file has been completely scanned during processing.
	/// </summary>
	/// <see cref="FileSystemScanner"/>
	/// <seealso cref="ScanEventArgs"/>
	public delegate void CompletedFileHandler(object sender, ScanEventArgs e);

	/// <summary>
	/// Delegate invoked when a directory failure is detected.
	/// </summary>
	/// <see cref="FileSystemScanner"/>
	/// <seealso cref="ScanFailureEventArgs"/>
	public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);

	/// <summary>
	/// Delegate invoked when a file failure is detected
	/// </summary>
	/// <see cref="FileSystemScanner"/>
	/// <seealso cref="ScanFailureEventArgs"/>
	public delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);
}
