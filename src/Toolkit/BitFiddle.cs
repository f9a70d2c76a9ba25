using System;
using System.Text;

namespace WeltaNor.Toolkit
{
	/// <summary>
	/// Utility class to manage buffers of bytes for our displays.
	/// </summary>
	class BitFiddle
	{
		#region Byte bitmap utilities

		/// <summary>
		/// Convert a byte bitmap notation.
		/// </summary>
		public static byte[] GetBytes(string bitmap, bool optimize = true)
		{
			// Optimize as desired
			if(optimize)
				bitmap = Optimize(bitmap);

			// Calculate our size, and allocate space for our buffer
			int		size = (bitmap.Length + 7) / 8;
			byte[]	bytes = new byte[size];

			// Pad till we fill up out byte array definition.
			if(8 * size > bitmap.Length)
			{
				// Pads with the last character, so "101" becomes "10111111". An empty bitmap gives
				// size 0 and skips this.
				char ch = bitmap[bitmap.Length - 1];
				bitmap += new string(ch, (8 * size) - bitmap.Length);
			}

			// Start building our string
			for(int i = 0, j = 0; i < bitmap.Length; i += 8, j++)
			{
				bytes[j] = 0;
				// Bits are inverted and least significant first: '1' clears a bit and any other
				// character sets it. "10000000" gives 0xFE.
				bytes[j] |= (byte) (bitmap[i + 0].Equals('1') ? 0x00 : 0x01);
				bytes[j] |= (byte) (bitmap[i + 1].Equals('1') ? 0x00 : 0x02);
				bytes[j] |= (byte) (bitmap[i + 2].Equals('1') ? 0x00 : 0x04);
				bytes[j] |= (byte) (bitmap[i + 3].Equals('1') ? 0x00 : 0x08);
				bytes[j] |= (byte) (bitmap[i + 4].Equals('1') ? 0x00 : 0x10);
				bytes[j] |= (byte) (bitmap[i + 5].Equals('1') ? 0x00 : 0x20);
				bytes[j] |= (byte) (bitmap[i + 6].Equals('1') ? 0x00 : 0x40);
				bytes[j] |= (byte) (bitmap[i + 7].Equals('1') ? 0x00 : 0x80);
			}

			return bytes;
		}

		/// <summary>
		/// Optimize a leading and trailing zero/one.
		/// </summary>
		private static string Optimize(string bitmap)
		{
			// Calculate our size, and allocate space for our buffer
			int		size = (bitmap.Length + 7) / 8;

			// Pad till we fill up out byte array definition.
			if(8 * size > bitmap.Length)
				bitmap += new string('0', (8 * size) - bitmap.Length);

			// Start building our string
			StringBuilder	ret = new StringBuilder();
			for(int i = 0; i < bitmap.Length; i += 8)
			{
				int		lead, trail;

				// Each 8-character group drops a leading '1' and a trailing '0', so "10000000"
				// yields "000000". Groups shrink to 6 to 8 characters.
				lead = (bitmap[i].Equals('1')) ? i + 1 : i;
				trail = (bitmap[i + 7].Equals('0')) ? i + 6 : i + 7;

				ret.Append(bitmap.Substring(lead, (trail - lead) + 1));
			}
			return ret.ToString();
		}

		#endregion
	}
}
