namespace PriviTro.Zip.Core
{
    using System;

	/// <summary>
	/// Delegate invoked during processing of individual bytes of data
	/// </summary>
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);
}
