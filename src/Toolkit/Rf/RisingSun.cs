	/*
	 * Builds on/off radio telegrams for sockets addressed by a group and a button number, each 1
	 * to 4, and transmits them through an RfTrx. The constructor registers four pulse symbols on
	 * its own transmitter. Only the first time, it also encodes all 32 telegrams into a static
	 * table that every instance shares. Send turns the caller's two digits and the switch state
	 * into a table key, and SendKey transmits the stored bytes five times.
	 */
	using System;
	using System.Text;
	using System.Collections.Generic;
	
	namespace WeltaNor.Toolkit.Rf
	{
	    // Control remote sockets manufactured by Rising Sun Standard Housewares B.V, e.g.
	    // MULTI RF, RF-26 (Type: RFIC 1560-02), RF-25 (Type: RFIC 1560), etc.
	    // This includes all (?)  "Kaku/Nexa/Intertechno" versions, e.g. sockets manufactured by 
	    // Chicago B.V., KlikAan/UitAan by Lioloplast Tegelen, etc.
	    public class RisingSun : IDisposable
	    {
		  private const int     Sf = 74000;
		  private const int     RepeatCount = 5;
		  private RfTrx         _trx;
	      private string[]      group = {
								"0111", // 1
	                            "1011", // 2
	                            "1101", // 3
	                            "1110", // 4
	                        };
	      private string[]      button = {
								"0111", // 1
	                            "1011", // 2
	                            "1101", // 3
	                            "1110", // 4
	                        };
	      private static Dictionary<string, byte[]> commands;
	
	      public RisingSun()
	      {
	          _trx = new RfTrx(425e-6, Sf);
	          // 's' gets the same pulse pair as '0', so the start symbol goes out like a zero bit;
	          // 'p' closes the telegram.
	          _trx.AddSymbol('s', "1,3");
	          _trx.AddSymbol('0', "1,3");
	          _trx.AddSymbol('1', "3,1");
	          _trx.AddSymbol('p', "0,31");
	          
	          // Later instances only set up their own transmitter and reuse the table built by the
	          // first one.
	          if (commands != null) {
	                return;
	          }
	          
	          commands = new Dictionary<string, byte[]>();
	          for (Int32 i=0;i<4;i++) {
	              for (Int32 j=0;j<4;j++) {
	                  // Keys are the group digit then the button digit, so i=1, j=2 gives "23",
	                  // stored as "23on" and "23off".
	                  string g = (i+1).ToString() + (j+1).ToString();
	                  string code = this.group[i] + this.button[j];
	                  // For "23on" the code is "1011"+"1101"+"1111"; bitstuff doubles each bit, so
	                  // 24 symbols sit between the start and end symbols.
	                  commands.Add(g + "on",  BitFiddle.GetBytes(_trx.Encode("s" + bitstuff(code + "1111") + "p"), true)); // Action on
	                  commands.Add(g + "off", BitFiddle.GetBytes(_trx.Encode("s" + bitstuff(code + "1110") + "p"), true)); // Action off ?
	              }
	          }
	      }
	  
	      // Translate 0 to 00 and 1 to 10
	      private string bitstuff(string code)
	      {
	          StringBuilder sb = new StringBuilder();
	          foreach (char bit in code) {
	              switch (bit) {
	                  case '0':
	                      sb.Append("00");
	                      break;
	                  case '1':
	                      sb.Append("10");
	                      break;
	                  default:
	                      throw new Exception(string.Format("Invalid bit moniker {0}", bit));
	              }
	          }
	          return sb.ToString();
	      }
		
	      public void Send(string group_button, bool onoff)
	      {
	          // Any group_button outside "11" to "44" forms no stored key, and SendKey throws.
	          string key = group_button + (onoff ? "on" : "off");
	          SendKey(key);
	      }
	
	      private void SendKey(string key)
	      {
	          byte[] bytes;
	          if (!commands.TryGetValue(key, out bytes)) {
	              throw new Exception(string.Format("Invalid key '{0}'", key));
	          }
	          // Repeat 5 times.
	          lock (_trx) {
	            for (Int32 j=0; j<RepeatCount; j++) {
	                _trx.Send(bytes, 0, -1);
	            }
	          }
	      }
	
	      
	      public void Dispose()
	      {
	          if (_trx != null) {
	              _trx.Dispose();
	              _trx = null;
	          }
	      }
	      
	      ~RisingSun()
	      {
	          Dispose();
	      }
	   }
	}
