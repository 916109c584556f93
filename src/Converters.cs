using System;
using System.Drawing;
using System.IO;

namespace PriviTro
{
    /// <summary>
    /// Turns image resources into the bytes of their file form.
    /// </summary>
    internal static class Converters
    {
        /// <summary>
        /// Saves the image in the format it was loaded from.
        /// </summary>
        public static byte[] ImageToByteArray(Bitmap Image)
        {
            using (MemoryStream Stream = new MemoryStream())
            {
                Image.Save(Stream, Image.RawFormat);
                return Stream.ToArray();
            }
        }

        public static byte[] IconToByteArray(Icon Icon)
        {
            using (MemoryStream Stream = new MemoryStream())
            {
                Icon.Save(Stream);
                return Stream.ToArray();
            }
        }
    }
}
