using System;
using System.Collections.Generic;
using System.Text;

namespace WeltaNor.Toolkit.Rf {
	public class NexaSelfLearning : IDisposable {
		private const int Sf = 74000;

		private const int RepeatCount = 4;

		private RfTrx _trx;

		private static Dictionary<string, byte[]> commands;

		public NexaSelfLearning(int instanceid) {
			_trx = new RfTrx(0.00025, Sf);
			_trx.AddSymbol('0', "1,1");
			_trx.AddSymbol('1', "1,5");
			_trx.AddSymbol('S', "1,10");
			_trx.AddSymbol('p', "0,40");

			// The command table is static and built by the first instance; Dispose clears it, so
			// the next instance builds it with its own id.
			if (commands != null)
				return;

			// CAREFUL:  See if the id is out of range
			//           and limit it to 26-bits:
			instanceid &= 0x3ffffff;

			// CAREFUL:  Setup the 26 bits here:
			string bits = "";
			for (int i = 0; i < 26; i++) {
				// Prepending puts the most significant bit first, e.g. id 5 ends in "101".
				bits = ((instanceid & 1) == 1 ? "1" : "0") + bits;
				instanceid >>= 1;
			}

			// CAREFUL:  Create all commands here:
			commands = new Dictionary<string, byte[]>();

			for (int u = 0; u < 4; u++)
				for (int b = 0; b < 4; b++) {
					// Key is two digits, e.g. u = 0, b = 2 gives "13".
					string unit_button = (u + 1) + (b + 1).ToString();

					// CAREFUL:  Handle on/off:
					commands.Add(unit_button + "on", NSLEncode(bits + "01" + unit[u] + button[b]));
					commands.Add(unit_button + "off", NSLEncode(bits + "00" + unit[u] + button[b]));

					// CAREFUL:  Handle group-on/off commands:
					commands.Add(unit_button + "gon", NSLEncode(bits + "11" + unit[u] + button[b]));
					commands.Add(unit_button + "goff", NSLEncode(bits + "10" + unit[u] + button[b]));

					// CAREFUL:  Handle dim commands and dim-on:
					for (int i = 0; i < 16; i++)
						commands.Add(unit_button + i, NSLEncode(bits + "00" + unit[u] + button[b] + dimlevel[i], true));

					// "don" shares the same byte array as dim level 15.
					commands[unit_button + "don"] = commands[unit_button + "15"];
				}
		}

		private byte[] NSLEncode(string cmd, bool dim = false) {
			StringBuilder buf = new StringBuilder();

			// CAREFUL:  Add start-symbol:
			buf.Append("S");

			// CAREFUL:  Borrow method from Rfxcom:
			foreach (char c in cmd) {
				if (c == '1')
					buf.Append("10");
				else
					buf.Append("01");
			}

			buf.Append("0p");

			// CAREFUL:  Handle dim-value differently from the rest:
			if (dim) {
				// Replaces the two symbols of the second command bit with "00": index 55 = 1 start
				// symbol + 27 bits × 2.
				buf.Remove(55, 2);
				buf.Insert(55, "00");
			}

			// CAREFUL:  Get the bytes from the bit-string and return them
			//           to the caller:
			string bits = buf.ToString();
			return BitFiddle.GetBytes(_trx.Encode(bits), true);
		}

		private void SendKey(string key) {
			byte[] cmd;

			// CAREFUL:  Do we have the command they requested here?
			if (!commands.TryGetValue(key, out cmd))
				throw new Exception(string.Format("Invalid key '{0}'", key));

			// CAREFUL:  Send this command {RepeatCount} times in
			//           immediate order:
			lock (_trx) {
				for (int i = 0; i < RepeatCount; i++)
					_trx.Send(cmd, 0);
				}
		}

		public void Send(string unit_button, bool onoff) {
			// Keys are stored lower-case; an unknown key makes SendKey throw.
			string key = unit_button.ToLower() + (onoff ? "on" : "off");
			SendKey(key);
		}

		public void Send(string unit_button, int level) {
			// Levels above 15 send on and below 1 send off, so dim key 0 is never reached here.
			if (level > 15) {
				Send(unit_button, true);
				return;
			} else if (level < 1) {
				Send(unit_button, false);
				return;
			}

			string key = unit_button.ToLower() + level;
			SendKey(key);
		}

		public void Send(string unit_button, double level) {
			// CAREFUL:	Convert and trim-down the actual level here:
			if (level > 1.0)
				level = 1.0;
			else if (level < 0.0)
				level = 0.0;

			// 16 × level gives 0 to 16, e.g. 0.5 becomes 8; 16 sends on and 0 sends off.
			Send(unit_button, (int)Math.Round(16.0 * level, 0));
		}

		public void Dispose() {
			if (_trx != null) {
				_trx.Dispose();
				_trx = null;
				commands = null;
			}
		}

		~NexaSelfLearning() {
			Dispose();
		}

		private readonly string[] dimlevel = new string[]{"0000", "0001", "0010", "0011", "0100", "0101", "0110", "0111",
																											"1000", "1001", "1010", "1011", "1100", "1101", "1110", "1111"};

		private readonly string[] unit = new string[] {"11", "10", "01", "00"};

		private readonly string[] button = new string[] { "11", "10", "01", "00" };
	}
}
