using System;

namespace PriviTro.Zip.Zip
{
    /// <summary>
    /// Arguments passed when <see cref="Zip.Compression.Streams.ZipAESStream.KeyRequired">crypto key is required</see> for the aes stream.
    /// </summary>
	public class KeysRequiredEventArgs : EventArgs
	{
        private string fileName;
        private byte[] key;

        /// <summary>
        /// Initialise a new instance of <see cref="KeysRequiredEventArgs"/>
        /// </summary>
        /// <param name="name">The name of the file for which keys are required.</param>
		public KeysRequiredEventArgs(string name)
		{
            fileName = name;
		}

        /// <summary>
        /// Initialise a new instance of <see cref="KeysRequiredEventArgs"/>
        /// </summary>
        /// <param name="name">The name of the file for which keys are required.</param>
        /// <param name="keyValue">The current key value.</param>
        public KeysRequiredEventArgs(string name, byte[] keyValue)
		{
            fileName = name;
            key = keyValue;
		}

        /// <summary>
        /// Gets the name of the file to which the key applies.
        /// </summary>
        public string FileName 
		{
            get { return fileName; }
		}
		
		/// <summary>
		/// Gets or sets the key value
		/// </summary>
        public byte[] Key
		{
			get { return key; }
			set { key = value; }
		}
	}
}
