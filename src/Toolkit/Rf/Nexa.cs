/*
 * Sends on/off radio commands to switches named by house letter a–p and unit 1–16. The first
 * instance defines three pulse symbols on RfTrx and pre-encodes all 512 commands into a static
 * dictionary. Send looks a command up and writes its bytes several times.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WeltaNor.Toolkit.Rf
{
  public class Nexa : IDisposable
  {
    /// <summary>
    /// Sample rate, also the serial baud rate. With 350e-6 s units, each unit is round(25.9) = 26
    /// samples.
    /// </summary>
    const int Sf = 74000;
    const int RepeatCount = 3; // Repeat command 3 times!

    RfTrx _trx;
    static Dictionary<string, byte[]> commands = null;
    readonly string[] house = new[] { "0000", "x000", "0x00", "xx00", "00x0", "x0x0", "0xx0", "xxx0", "000x", "x00x", "0x0x", "xx0x", "00xx", "x0xx", "0xxx", "xxxx" };
    readonly string[] unit = new[] { "0000", "x000", "0x00", "xx00", "00x0", "x0x0", "0xx0", "xxx0", "000x", "x00x", "0x0x", "xx0x", "00xx", "x0xx", "0xxx", "xxxx" };

    public Nexa()
    {
      _trx = new RfTrx(350e-6, Sf);
      if (commands != null) return;
      
      // Pulse lengths are given in time units as on,off pairs.
      _trx.AddSymbol('0', "1,3,1,3");
      _trx.AddSymbol('x', "1,3,3,1");
      _trx.AddSymbol('S', "1,31");
      commands = new Dictionary<string, byte[]>();
      var alpha = "abcdefghijklmnop".ToCharArray();
      for (int a = 0; a < 16; a++)
        for (int u = 0; u < 16; u++)
        {
          var name = alpha[a].ToString() + (u + 1).ToString();
          // Example: "c5on" encodes house[2] + unit[4] + "0xxxS".
          commands.Add(name + "on", BitFiddle.GetBytes(_trx.Encode(house[a] + unit[u] + "0xxxS"), true));
          commands.Add(name + "off", BitFiddle.GetBytes(_trx.Encode(house[a] + unit[u] + "0xx0S"), true));
        }
    }

    public void Send(string house_unit, bool onoff)
    {
      // The name is lowercased, so "C5" works; unknown names throw.
      var code = house_unit.ToLower() + (onoff ? "on" : "off");
      byte[] data;
      if (!commands.TryGetValue(code, out data))
        throw new Exception(string.Format("Invalid house/unit moniker '{0}'", house_unit));

      lock (_trx)
        for (int x = 0; x < RepeatCount; x++)
          _trx.Send(data);
    }

    public void Dispose()
    {
      if (_trx != null)
      {
        _trx.Dispose();
        _trx = null;
      }
    }

    ~Nexa() { Dispose(); }
  }
}
