/*
 * Provides shared helpers: generic Min and Max, a byte-wise CRC accumulator, a power-of-two
 * sliding average used for sample-rate tracking, hex and binary text conversion, and a per-user
 * registry store for binary values. The types do not call each other; state lives only in CRC
 * instances, SlidingAverage instances and the WinReg singleton.
 */
using System;
using System.Reflection;

using Microsoft.Win32;
using System.Security;

namespace WeltaNor {
	public class Util {
		/// <summary>
		/// Both Max and Min return the first argument on a tie.
		/// </summary>
		public static T Max< T > (T v1, T v2) where T : System.IComparable {
			if (v1.CompareTo(v2) >= 0)
				return v1;
			else
				return v2;
		}

		public static T Min< T > (T v1, T v2) where T : System.IComparable {
			if (v1.CompareTo(v2) <= 0)
				return v1;
			return v2;
		}

		/// <summary>
		/// Keeps a running CRC state; every Consume overload feeds bytes into the same register, so
		/// byte order and the initial value change the result.
		/// </summary>
		public class CRC {
			public CRC(int initValue = 0) {
				_crc = (uint)initValue;
			}

			public CRC(byte[] data, int initValue = 0) {
				_crc = (uint)initValue;
				Consume(data);
			}

            public CRC(byte[] data, int offset, int count, int initValue = 0) {
				_crc = (uint)initValue;
				Consume(data, offset, count);
			}

			public CRC(System.IO.Stream s, int initValue = 0) {
				_crc = (uint)initValue;
				Consume(s);
			}

            public CRC(System.IO.Stream s, int offset, int count, int initValue = 0) {
				_crc = (uint)initValue;
				Consume(s, offset, count);
			}

			public void Reset(int initValue = 0) {
				_crc = (uint)initValue;
			}

			/// <summary>
			/// Value keeps all 32 bits; UInt16Value and ByteValue take the low 16 and low 8 bits.
			/// </summary>
			public int IntValue { get { return (int)_crc; } }

			public uint Value { get { return _crc; } }

			public UInt16 UInt16Value { get { return (UInt16)_crc; } }

			public Byte ByteValue { get { return (Byte)_crc; } }

			public uint Count { get { return _count; } }

			public uint Consume(int data) {
				return Consume( (uint)data );
			}

			/// <summary>
			/// Multi-byte values are fed most significant byte first: 0x1234 feeds 0x12 and then
			/// 0x34.
			/// </summary>
			public uint Consume(UInt16 data) {
				Consume((byte)(data >> 8));
				return  Consume((byte)data);
			}

			public uint Consume(uint data) {
				Consume((byte)(data >> 24));
				Consume((byte)(data >> 16));
				Consume((byte)(data >> 8));
				return  Consume((byte)data);
			}

			/// <summary>
			/// Only bits 8 to 15 of _crc reach t, so the low 16 bits evolve as a 16-bit CRC while
			/// higher bits hold shifted-out history; the shifts by 12, 5 and 0 match the polynomial
			/// x^16+x^12+x^5+1.
			/// </summary>
			public uint Consume(byte data) {
				uint t = ((_crc >> 8) ^ data) & 0xff;
				t ^= t >> 4;
				_crc = (_crc << 8) ^ (t << 12) ^ (t << 5) ^ t;
				_count++;
				return _crc;
			}

			public uint Consume(byte[] data) {
				for (int j = 0; j < data.Length; j++) {
					Consume(data[j]);
				}
				return _crc;
			}

            public uint Consume(byte[] data, int offset, int count) {
                int end = offset+count;
                for (int j = offset; j < end; j++) {
					Consume(data[j]);
				}
				return _crc;
			}

			/// <summary>
			/// offset is relative to the current position, and the original absolute position is
			/// restored afterwards.
			/// </summary>
			public uint Consume(System.IO.Stream s, long offset, long count) {
				long p = s.Position;
				s.Seek(offset, System.IO.SeekOrigin.Current);
				for(long l=0;l<count;l++) {
					Consume((byte)s.ReadByte());
				}
				s.Seek(p, System.IO.SeekOrigin.Begin);
				return _crc;
			}

			public uint Consume(System.IO.Stream s) {
				return Consume(s, 0, s.Length);
			}

			private uint _crc;
			private uint _count;
		}

		/// <summary>
		/// Keeps a fixed-size circular window whose size is a power of two, so _lm1 can wrap the
		/// index with a bit mask.
		/// </summary>
		internal class SlidingAverage {
			public SlidingAverage(int windowsize) {
                // For example, 501 gives floor(8.97) = 8, so the window has 256 slots.
                int tz = (int) Math.Floor(Math.Log(windowsize)/Math.Log(2));
                _num = new int[ 1 << tz ];		
				_lm1 = _num.Length-1;
			}

			public void Add(int n) {
				// Once the window is full, the oldest value at _idx is subtracted before it is
				// overwritten, so _sum always covers the last _num.Length values.
				if(_count > _lm1)
					_sum -= _num[_idx];
				_num[_idx++] = n;
				_idx &= _lm1;
				_sum += n;
				_count++;
			}

			public double Value {
				get {
					// A full window divides by its size; a partial one divides by the number of
					// values added.
					if(_count >= _num.Length)
						return _sum/_num.Length;
					else if(_count > 0)
						return _sum/_count;
					else
						return 0d;
				}
			}
            /// <summary>
            /// Counts every add since Reset and is not capped at the window size.
            /// </summary>
            public long Count { get { return _count; } }

            /// <summary>
            /// Old slots stay in the array, but with _count back at 0 they are overwritten before
            /// they are ever subtracted from the sum.
            /// </summary>
            public void Reset() {
                _count = 0;
                _sum = 0;
                _idx = 0;
            }

			private readonly int[] _num;
            private int _idx;
            private int _count;
            private double _sum;
			private int _lm1;
		}

		static char[] _hex = "0123456789abcdef".ToCharArray();
		public static string ToHex(byte data) {
			return ToHex(new byte[]{data}, 0, 1, false);
		}
		public static string ToHex(byte[] data, bool bytespace) {
			return ToHex(data, 0, data.Length, bytespace);
		}

        /// <summary>
        /// Spaces are removed, then each pair of characters becomes one byte: "ab 01" gives {0xAB,
        /// 0x01}.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            hex = hex.Replace(" ", "");
            byte[] bytes = new byte[hex.Length >> 1];
            int pkt = 0;
            int j = 0;
            for(var i=0;i < hex.Length;i+=2) {
                pkt  = (int.Parse(hex[i].ToString(), System.Globalization.NumberStyles.AllowHexSpecifier) << 4);
                pkt |= int.Parse(hex[i+1].ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);

		        bytes[j] = (byte)pkt;

                j++;
            }
            return bytes;
        }

        /// <summary>
        /// Output is lowercase. With bytespace every byte but the last takes three characters, so
        /// {0xAB, 0x01} gives the 5 characters "ab 01"; without it, "ab01".
        /// </summary>
        public static string ToHex(byte[] data,int offset, int count, bool bytespace) {
			if(count == 0)
				return "";

		    char[] result;
			int stride;

			if(bytespace) {
				stride = 3;
				result = new char[count*stride-1];
			} else {
				stride = 2; // single 0x00 byte encodes to 2 hex characters
				result = new char[count*stride];
			}

			int j=0;
			for(int i=0;i<count;i++) {
				result[j] = _hex[data[offset+i] >> 4];
				result[j+1] = _hex[data[offset+i] & 0x0f];

				if(bytespace && i < count-1) {
					result[j+2] = ' ';
				}

				j = (i+1)*stride;
			}
			return new string(result);
		}

		static string[] _bin = new string[]{
            "0000","0001","0010","0011","0100","0101","0110","0111",
		    "1000","1001","1010","1011","1100","1101","1110","1111"
		};

		public static string ToBin(byte data) {
			return ToBin(new byte[]{data}, 0, 1, false);
		}

		public static string ToBin(byte[] data, bool bytespace) {
			return ToBin(data, 0, data.Length, bytespace);
		}

        /// <summary>
        /// Each byte becomes two 4-bit table entries: 0xA5 gives 10100101.
        /// </summary>
        public static string ToBin(byte[] data, int offset, int count, bool bytespace) {
            if(count == 0)
				return "";

			var result = new System.Text.StringBuilder();

			for(int i=0;i<count;i++) {
				result.Append(_bin[data[offset+i] >>  4]);
				result.Append(_bin[data[offset+i] & 0x0f]);
				if(bytespace && i < count-1) {
					result.Append(' ');
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// Holds a single writable per-user registry key whose path includes the first three parts
		/// of the executing assembly's version, so each such version keeps its own values.
		/// </summary>
		internal class WinReg : IDisposable {

			private const string _basepath_fmt = @"Software\Quavavio\WeltaNor\APIv{0}";

			static readonly string _rootpath = String.Format(_basepath_fmt, 
                                                    Assembly.GetExecutingAssembly().GetName().Version.ToString(3));

			public static readonly WinReg Current = new WinReg();

			private WinReg() {
				// Opened for writing, and created if it does not exist.
				_rootkey = Registry.CurrentUser.OpenSubKey(_rootpath,true);
				if(_rootkey == null) {
					_rootkey = Registry.CurrentUser.CreateSubKey(_rootpath, RegistryKeyPermissionCheck.ReadWriteSubTree);
				}
			}

			public void Dispose() {
                if(_rootkey != null) {
                    _rootkey.Close();
				    _rootkey.Dispose();
                    _rootkey = null;
                }
			}

			~WinReg() {
				Dispose();
			}

			public byte[] this[string valuename] {
				get {
					// Returns null when the value is absent; a stored value that is not binary
					// fails the cast.
					var o = _rootkey.GetValue(valuename);
					return o != null ? (byte[])o : null;
				}
				set {
					_rootkey.SetValue(valuename, value, RegistryValueKind.Binary);
				}
			}

			private Microsoft.Win32.RegistryKey _rootkey;
		}
	}
}
