using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace WeltaNor.Toolkit.Rf
{
  /// <summary>
  /// Turns symbols into serial bit strings, one serial bit per 1/Sf seconds, and writes raw bytes
  /// to the device's serial port.
  /// </summary>
  class RfTrx : IDisposable
  {
    Dictionary<char, string> symbols;
    readonly int TsCount;
    static SerialPort _serial;

    public RfTrx(double Trf, int Sf)
    {
      TsCount = (int)Math.Round(Trf * Sf, 0);
      symbols = new Dictionary<char, string>();
      // The port is static, so only one transmitter may exist until the current one is disposed.
      // A refused one must not close and clear that port when it is finalized.
      if (_serial != null)
      {
        GC.SuppressFinalize(this);
        throw new NotImplementedException("Multi-serial mgr not implemented!");
      }
        
      _serial = Device.Current.SerialPort;
      _serial.BaudRate = Sf;
      _serial.DataBits = 8;
      _serial.StopBits = System.IO.Ports.StopBits.One;
      _serial.Parity = System.IO.Ports.Parity.None;
      _serial.Open();
    }

    /// <summary>
    /// The lengths are on/off pairs in time units. An odd count or a non-number throws, and a
    /// duplicate symbol throws on Add.
    /// </summary>
    public void AddSymbol(char s, string OnOffPairs)
    {
      var sb = new StringBuilder();
      var lengths = OnOffPairs.Split(',');
      for (int x = 0; x < lengths.Length; x += 2)
      {
        sb.Append(new string('1', TsCount * int.Parse(lengths[x])));
        sb.Append(new string('0', TsCount * int.Parse(lengths[x + 1])));
      }
      symbols.Add(s, sb.ToString());
    }

    public string Encode(char s)
    {
      string sym;
      if (!symbols.TryGetValue(s, out sym))
        throw new Exception(string.Format("Invalid symbol '{0}'", s));
      return sym;
    }

    public void Send(byte[] data, int offset = 0, int len = -1)
    {
      // A len of -1 sends from offset to the end of the array.
      if (len == -1) len = data.Length - offset;
      _serial.BaseStream.Write(data, offset, len);
      _serial.BaseStream.Flush();
    }

    public string Encode(string symbols)
    {
      var sb = new StringBuilder();
      foreach (var s in symbols) sb.Append(Encode(s));
      return sb.ToString();
    }

    public void Dispose()
    {
      if (_serial != null)
      {
        if (_serial.IsOpen) _serial.Close();
        // Clearing the static port lets a new transmitter be constructed.
        _serial = null;
      }
      // The finalizer would otherwise close the port of the next transmitter.
      GC.SuppressFinalize(this);
    }

    ~RfTrx() { Dispose(); }
  }
}
