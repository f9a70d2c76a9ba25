/*
 * Sends on/off commands over RF for 16 houses (a to p) by 16 units (1 to 16). The first instance
 * encodes every house, unit and state combination into a static byte table. Send looks up the
 * lowercased key and transmits the frame RepeatCount times.
 */
using System;
using System.Collections.Generic;

namespace WeltaNor.Toolkit.Rf
{
	public class Waveman : IDisposable
	{
		const Int32 Sf = 74000;
		const int RepeatCount = 5;
		private RfTrx _trx;

		/// <summary>
		/// Shared by all instances and filled only once, by the first constructor.
		/// </summary>
		static Dictionary<string, byte[]> commands;

		private readonly string[] house = new string[] {
			"0000", "x000", "0x00", "xx00", "00x0", "x0x0", "0xx0", "xxx0",
			"000x", "x00x", "0x0x", "xx0x", "00xx", "x0xx", "0xxx", "xxxx",
		};

		private readonly string[] unit = new string[] {
			"0000", "x000", "0x00", "xx00", "00x0", "x0x0", "0xx0", "xxx0",
			"000x", "x00x", "0x0x", "xx0x", "00xx", "x0xx", "0xxx", "xxxx",
		};

		public Waveman()
		{
			_trx = new RfTrx(0.00035, Sf);
			// The symbols are registered on this instance's transmitter only while the table is
			// being built; later instances use the prebuilt frames.
			if (commands == null) {
				_trx.AddSymbol('0', "1,3,1,3");
				_trx.AddSymbol('x', "1,3,3,1");
				_trx.AddSymbol('S', "1,31");
				commands = new Dictionary<string, byte[]>();
				var houses = "abcdefghijklmnop".ToCharArray();
				for (int i = 0; i < 16; ++i) {
					for (int j = 0; j < 16; ++j) {
						// For example, i=2, j=4 gives the key "c5"; its "on" frame encodes "0x00"
						// + "00x0" + "0xxxS".
						string hu = houses[i] + (j + 1).ToString();
						commands.Add(hu + "on", BitFiddle.GetBytes(_trx.Encode(house[i] + unit[j] + "0xxxS"), true));
						commands.Add(hu + "off", BitFiddle.GetBytes(_trx.Encode(house[i] + unit[j] + "0000S"), true));
					}
				}
			}
		}

		public void Send(string house_unit, bool onoff)
		{
			// Matching is case-insensitive, so Send("C5", true) looks up "c5on"; an unknown key
			// throws.
			string key = house_unit.ToLower() + (onoff ? "on" : "off");
			byte[] cmd;
			if (!commands.TryGetValue(key, out cmd))
				throw new Exception(String.Format("Invalid house/unit moniker '{0}'", house_unit));
			// Locking the transmitter keeps the repeats of one command together if other threads
			// send at the same time.
			lock (_trx) {
				for (int i = 0; i < RepeatCount; ++i)
					_trx.Send(cmd, 0, -1);
			}
		}

		//--- Dispose -------------------------------------
        public void Dispose()
        {
            // Setting _trx to null makes a second call, including the one from the finalizer, do
            // nothing.
            if (_trx != null) {
                _trx.Dispose();
                _trx = null;
            }
        }
        ~Waveman()
        {
            this.Dispose();
        }
	}
}
