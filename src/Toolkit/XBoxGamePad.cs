/*
 * Reads a gamepad's input reports on a background thread and turns changes into events. The pad is
 * driven through a private PPHID subclass that opens the device and reconnects it. The loop reads
 * each report into a shared 41-byte buffer and feeds every field to its own State object.
 * State.Consume reports whether the value changed, and only a change raises that control's event,
 * carrying a cloned snapshot and the time the read began. Rumble is set by writing an output
 * report with both motor values.
 */
using System;
using System.Windows.Forms;
using System.Management; //System.Management.dll

namespace WeltaNor.Toolkit {

  public class XBoxGamePad {

    private System.Threading.Thread _reader;

    private XBoxHID _pad;

    public delegate void Button(object sender, ButtonEventArgs e);

    public event Button OnButtonA;
    public event Button OnButtonB;
    public event Button OnButtonX;
    public event Button OnButtonY;
    public event Button OnButtonBlack;
    public event Button OnButtonWhite;
    public event Button OnLeftTrigger;
    public event Button OnRightTrigger;

    public delegate void Pad(object sender, PadEventArgs e);

    public event Pad OnPad;

    public delegate void DigitalButton(object sender, DigitalButtonEventArgs e);

    public event DigitalButton OnDigitalButtonBack;
    public event DigitalButton OnDigitalButtonStart;
    public event DigitalButton OnDigitalButtonLeftThumb;
    public event DigitalButton OnDigitalButtonRightThumb;

    public delegate void ThumbStick(object sender, ThumbStickEventArgs e);

    public event ThumbStick OnLeftThumbStick;
    public event ThumbStick OnRightThumbStick;

    /// <summary>
    /// Every State keeps the last seen value, so events fire only on transitions, never for
    /// repeated identical reports.
    /// </summary>
    private void _readerloop(object obj) {

      PadState pad = new PadState(0);
      var back_button = new State<bool>(false);
      var start_button = new State<bool>(false);
      var ltb_button = new State<bool>(false);
      var rtb_button = new State<bool>(false);
      var A = new State<byte>(0);
      var B = new State<byte>(0);
      var X = new State<byte>(0);
      var Y = new State<byte>(0);
      var White = new State<byte>(0);
      var Black = new State<byte>(0);
      var L = new State<byte>(0);
      var R = new State<byte>(0);
      ThumbStickState LX = new ThumbStickState(0);
      ThumbStickState LY = new ThumbStickState(0);
      ThumbStickState RX = new ThumbStickState(0);
      ThumbStickState RY = new ThumbStickState(0);

      while (true) {

        // Taken once per pass, so every event raised from one report carries the same time.
        DateTime now = DateTime.Now;

        // When the pad is disconnected pkt keeps its previous bytes, so every Consume sees the
        // same values and no event fires.
        _pad.Read(pkt);

        // 22
        if (pad.Consume((byte)(pkt[22] & 0x0F)))
          OnPad?.Invoke(this, new PadEventArgs(now, pad.Clone()));

        // 22 DigitalButtons
        if (back_button.Consume((pkt[22] & 0x20) != 0))
          OnDigitalButtonBack?.Invoke(this, new DigitalButtonEventArgs(now, back_button.Clone()));
        // Byte 22 packs the pad into its low nibble and four flags into the high one: 0x10 start,
        // 0x20 back, 0x40 and 0x80 the thumbstick presses.
        if (start_button.Consume((pkt[22] & 0x10) != 0))
          OnDigitalButtonStart?.Invoke(this, new DigitalButtonEventArgs(now, start_button.Clone()));
        if (ltb_button.Consume((pkt[22] & 0x40) != 0))
          OnDigitalButtonLeftThumb?.Invoke(this, new DigitalButtonEventArgs(now, ltb_button.Clone()));
        if (rtb_button.Consume((pkt[22] & 0x80) != 0))
          OnDigitalButtonRightThumb?.Invoke(this, new DigitalButtonEventArgs(now, rtb_button.Clone()));

        // 24
        if (A.Consume(pkt[24]))
          OnButtonA?.Invoke(this, new ButtonEventArgs(now, A.Clone()));

        // 25
        if (B.Consume(pkt[25]))
          OnButtonB?.Invoke(this, new ButtonEventArgs(now, B.Clone()));

        // 26
        if (X.Consume(pkt[26]))
          OnButtonX?.Invoke(this, new ButtonEventArgs(now, X.Clone()));

        // 27
        if (Y.Consume(pkt[27]))
          OnButtonY?.Invoke(this, new ButtonEventArgs(now, Y.Clone()));

        // 28
        if (Black.Consume(pkt[28]))
          OnButtonBlack?.Invoke(this, new ButtonEventArgs(now, Black.Clone()));

        // 29
        if (White.Consume(pkt[29]))
          OnButtonWhite?.Invoke(this, new ButtonEventArgs(now, White.Clone()));

        // 30
        if (L.Consume(pkt[30]))
          OnLeftTrigger?.Invoke(this, new ButtonEventArgs(now, L.Clone()));

        // 31
        if (R.Consume(pkt[31]))
          OnRightTrigger?.Invoke(this, new ButtonEventArgs(now, R.Clone()));

        // left stick
        Int16 x;
        // Each axis is a little-endian signed 16-bit value. For example, bytes 32=0x02 and 33=0x01
        // give 0x0102 = 258, while 32=0xFE and 33=0xFF give 0xFF00 (-256) plus 254 = -2.
        Int16 y;
        x = pkt[33];  //high order byte
        x <<= 8;
        x += pkt[32]; //low order byte
        y = pkt[35];  //high order byte
        y <<= 8;
        y += pkt[34]; //low order byte

        // Non-short-circuit | so both axes always update their stored values, even when X alone
        // changed.
        if (LX.Consume(x) | LY.Consume(y))
          OnLeftThumbStick?.Invoke(this, new ThumbStickEventArgs(now, LX.Clone(), LY.Clone()));

        //right stick
        x = pkt[37];  //high order byte
        // Same layout as the left stick, at bytes 36 to 39.
        x <<= 8;
        x += pkt[36]; //low order byte
        y = pkt[39];  //high order byte
        y <<= 8;
        y += pkt[38]; //low order byte

        if (RX.Consume(x) | RY.Consume(y))
          OnRightThumbStick?.Invoke(this, new ThumbStickEventArgs(now, RX.Clone(), RY.Clone()));
      }
    }

    /// <summary>
    /// Reused by the reader for every report; its 41 bytes match the packet size XBoxHID passes to
    /// PPHID.
    /// </summary>
    private byte[] pkt = new byte[41];
    public XBoxGamePad() {

      // XBoxHID's base constructor already tries to open the pad and arms reconnection polling if
      // that fails.
      _pad = new XBoxHID();
      _pad.OnConnectionChanged += new PPHID.ConnectionChanged(_pad_OnConnectionChanged);

      _reader = new System.Threading.Thread(_readerloop);
      // The reader never ends, so it must not keep the program alive.
      _reader.IsBackground = true;
      _reader.Start();

    }

    private void _pad_OnConnectionChanged(object sender, PPHID.ConnectionChangedEventArgs e) {
    }

    public void SetRumble(byte left, byte right) {

      // A 13-byte report with the left motor at index 10 and the right at index 12. It is dropped
      // while the pad is disconnected.
      _pad.Write(new byte[] {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x06,
        0x00, left, 0x00, right
      });
    }
    private byte _rumbleL = 0;
    private byte _rumbleR = 0;

    public byte RumbleLeft {
      get {
        return _rumbleL;
      }
      // Resends both values, so changing one motor keeps the other at its last setting.
      set {
        _rumbleL = value;
        SetRumble(_rumbleL, _rumbleR);
      }
    }

    public byte RumbleRight {
      get {
        return _rumbleR;
      }
      set {
        // Same as RumbleLeft: both cached values go out together.
        _rumbleR = value;
        SetRumble(_rumbleL, _rumbleR);
      }
    }

    /// <summary>
    /// Holds the last reported value. Consume returns true when the new value differs from it, and
    /// stores the new value either way.
    /// </summary>
    public class State<T> {
      private T _value = default(T);
      internal State(T value) {
        _value = value;
      }
      internal virtual bool Consume(T value) {
        bool ret = !_value.Equals(value);
        _value = value;
        return ret;
      }
      public T Value { get { return _value; } }

      /// <summary>
      /// Handlers get a snapshot that does not change while the reader loop keeps consuming into
      /// the original.
      /// </summary>
      internal State<T> Clone() {
        return new State<T>(Value);
      }
    }

    public class ButtonEventArgs {
      public readonly DateTime Time;
      public readonly State<byte> State;

      internal ButtonEventArgs(DateTime time, State<byte> state) {
        Time = time;
        State = state;
      }
    }

    public class DigitalButtonEventArgs {
      public readonly DateTime Time;
      public readonly State<bool> State;
      internal DigitalButtonEventArgs(DateTime time, State<bool> state) {
        Time = time;
        State = state;
      }
    }

    /// <summary>
    /// The direction flags are computed only in the constructor, and the inherited Consume does not
    /// recompute them, so the reader raises events with pad.Clone() to get flags that match the
    /// value.
    /// </summary>
    public class PadState : State<byte> {
      public readonly bool North;
      public readonly bool South;
      public readonly bool West;
      public readonly bool East;
      public readonly bool NorthEast;
      public readonly bool SouthEast;
      public readonly bool SouthWest;
      public readonly bool NorthWest;

      internal PadState(byte value)
        : base(value) {
        North = (value & 0x01) != 0;
        South = (value & 0x02) != 0;
        West = (value & 0x04) != 0;
        East = (value & 0x08) != 0;
        // North takes precedence: 0x09 (North+East) gives NorthEast, 0x0A (South+East) gives
        // SouthEast, and with both North and South set only the northern diagonals are derived.
        if (North) {
          NorthEast = North && East;
          NorthWest = North && West;
        } else {
          SouthEast = South && East;
          SouthWest = South && West;
        }
      }

      /// <summary>
      /// Hides the base Clone so the snapshot is a PadState with its flags rebuilt from Value.
      /// </summary>
      internal new PadState Clone() {
        return new PadState(Value);
      }
    }

    public class PadEventArgs : ButtonEventArgs {
      internal PadEventArgs(DateTime time, PadState state)
        : base(time, state) {
      }
    }

    /// <summary>
    /// Stored as int but fed 16-bit axis values, so it ranges from -32768 to 32767.
    /// </summary>
    public class ThumbStickState : State<int> {
      internal ThumbStickState(int value)
        : base(value) {
      }

      internal new ThumbStickState Clone() {
        return new ThumbStickState(Value);
      }
    }

    public class ThumbStickEventArgs : EventArgs {
      public readonly DateTime Time;
      public readonly ThumbStickState StateX;
      public readonly ThumbStickState StateY;

      internal ThumbStickEventArgs(DateTime time, ThumbStickState x, ThumbStickState y) {
        Time = time;
        StateX = x;
        StateY = y;
      }
    }

    private class XBoxHID : PPHID {
      /// <summary>
      /// Fixed vendor and product IDs, with 41-byte packets matching the reader's buffer.
      /// </summary>
      public XBoxHID()
        : base(0x0738, 0x4516, 41)
        {

      }
    }
  }
}
