using System;

using System.Runtime.Serialization;

namespace PriviTro.Zip
{

	/// <summary>
	/// Base exception types for all SharpZipLib exceptions
	/// </summary>
	/// <remarks>
	/// All exceptions from within SharpZipLib are based of this.
	/// </remarks>
    [Serializable]
	public class SharpZipBaseException : ApplicationException
	{
		#region Constructors
		
		/// <summary>
		/// Deserialization constructor
		/// </summary>
		/// <param name="info"><see cref="SerializationInfo"/> for this constructor</param>
		/// <param name="context"><see cref="StreamingContext"/> for this constructor</param>
		protected SharpZipBaseException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Initialise a new instance of <see cref="SharpZipBaseException"></see>.
		/// </summary>
		public SharpZipBaseException()
		{
		}

		/// <summary>
		/// Initialise a new instance of <see cref="SharpZipBaseException"></see> with a specified message.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		public SharpZipBaseException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initialise a new instance of <see cref="SharpZipBaseException"></see> with a specified message
		/// and inner exception.
		/// </summary>
		/// <param name="message">The message describing the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public SharpZipBaseException(string message, Exception innerException) : base(message, innerException)
		{
		}
		#endregion
	}
}
