namespace PriviTro.Zip.Zip.Compression
{
	/// <summary>
	/// This class stores the pending output of the Deflater.
	/// </summary>
	public class DeflaterPending : PendingBuffer
	{
        /// <summary>
        /// The pending output buffer is fixed at 65536 bytes, passed straight to PendingBuffer.
        /// </summary>
        public DeflaterPending() : base(65536)
		{
		}
	}
}
