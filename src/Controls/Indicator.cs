/*
 * Shows one device GPIO pin as an LED picture that turns on and off. The Bulb and Color properties
 * pick bitmaps from the static tables through SetBulb, which also forces the control to the
 * bitmap's square size. Outside the designer, OnLoad takes the current Device, reads the pin's
 * starting level and creates the Graphics that Render draws with. Attach subscribes to the
 * device's GPIO change event. The handler stores the new level and redraws at once through Render,
 * which OnPaint also uses.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WeltaNor.Controls
{
  public partial class Indicator : ControlBase
  {
    public enum BulbSize
    {
      Small = 0,
      Normal,
      Large,
      XL,
      XXL,
      Huge,
      Enormous
    }

    public enum BulbColor
    {
      Red = 0,
      Green
    }

    public Indicator()
    {
      InitializeComponent();
      SetStyle(ControlStyles.Selectable, false);
      SetStyle(ControlStyles.ResizeRedraw, true);
      SetBulb();
    }

    Device _ppu;
    int _mask = 1;
    bool _activehigh = true;

    /// <summary>
    /// Indexed by BulbSize, so Small is 16 pixels and each later value is the next entry, up to
    /// Enormous at 256.
    /// </summary>
    static int[] ledsizes = new[] { 16, 24, 32, 48, 64, 128, 256 };
    /// <summary>
    /// Red and green images alternate for each size, so the index is size times two plus color.
    /// </summary>
    static Bitmap[] onleds = new[] { Properties.Resources.LED_16RON, Properties.Resources.LED_16GON, 
                                     Properties.Resources.LED_24RON, Properties.Resources.LED_24GON, 
                                     Properties.Resources.LED_32RON, Properties.Resources.LED_32GON,
                                     Properties.Resources.LED_48RON, Properties.Resources.LED_48GON, 
                                     Properties.Resources.LED_64RON, Properties.Resources.LED_64GON,
                                     Properties.Resources.LED_128RON, Properties.Resources.LED_128GON, 
                                     Properties.Resources.LED_256RON, Properties.Resources.LED_256GON, };
    /// <summary>
    /// One dark image per size, shared by both colors.
    /// </summary>
    static Bitmap[] offleds = new[] { Properties.Resources.LED_16OFF, Properties.Resources.LED_24OFF, 
                                      Properties.Resources.LED_32OFF, Properties.Resources.LED_48OFF,
                                      Properties.Resources.LED_64OFF, Properties.Resources.LED_128OFF,
                                      Properties.Resources.LED_256OFF, };

    Graphics _gpx;
    Bitmap led0, led1;

    private BulbSize _bulb = BulbSize.Normal;
    private BulbColor _color = BulbColor.Red;

    static Size _size;

    private void SetBulb()
    {
      led0 = offleds[(int)_bulb];
      // Example: Large (2) with Green (1) gives index 5, the 32-pixel green image.
      led1 = onleds[(int)_bulb * 2 + (int)_color];
      var size = ledsizes[(int)_bulb];
      _size = new Size(size, size);
      // Size and then ClientSize pin the control to the bitmap edge, so the image fills it with no
      // border.
      this.Size = _size;
      this.ClientSize = this.Size;
      this.Invalidate(this.ClientRectangle, true);
    }

    public BulbSize Bulb
    {
      get { return _bulb; }
      set
      {
        if (value == _bulb) return;
        _bulb = value;
        SetBulb();
      }
    }

    public bool ActiveHigh
    {
      get { return _activehigh; }
      set { _activehigh = value; }
    }

    public BulbColor Color
    {
      get { return _color; }
      set
      {
        if (_color == value) return;
        _color = value;
        SetBulb();
      }
    }

    protected override void OnResize(EventArgs e)
    {
      // SetBulb sets Size, which raises this event again; the width then matches, so the check
      // stops the recursion and any other width snaps back.
      if (this.Size.Width != ledsizes[(int)_bulb])
        SetBulb();
      base.OnResize(e);
    }

    public Device.Pin Pin
    {
      // The pin is kept as an int bit mask, tested with AND against device masks; it starts at 1.
      get { return (Device.Pin)_mask; }
      set { _mask = (int)value; }
    }

    bool _onoff = true;

    protected override void OnLoad(EventArgs e)
    {
      if (!this.DesignMode)
      {
        _ppu = Device.Current;
        // Sets the starting level so the first paint shows the pin's real state.
        _onoff = (_ppu.GpioMask & _mask) != 0;
      }
      _gpx = CreateGraphics();
      _gpx.SmoothingMode = SmoothingMode.HighSpeed;
      SetBulb();
      base.OnLoad(e);
    }

    protected override void Attach(bool attach)
    {
      base.Attach(attach);
      // _ppu stays null in the designer and before OnLoad, so no event is hooked then.
      if (_ppu == null) return;
      if (attach)
        _ppu.OnGpioChanged += new Device.GpioChanged(_ppu_OnGpioChanged);
      else
        _ppu.OnGpioChanged -= new Device.GpioChanged(_ppu_OnGpioChanged);
    }

    private void Render()
    {
      // ActiveHigh false inverts the image: a set bit then shows the dark bulb.
      var onoff = _onoff ? _activehigh : !_activehigh;
      var led = onoff ? led1 : led0;
      // The bitmaps are static and shared by every indicator of that size, so drawing locks both
      // the graphics object and the image.
      lock (_gpx)
        lock (led)
        {
          _gpx.DrawImage(led, 0, 0);
          // Mono's Graphics holds drawing back until it is flushed.
          _gpx.Flush();
        }
    }

    void _ppu_OnGpioChanged(object sender, Device.GpioChangedEventArgs e)
    {
      // Ignores changes on other pins. Example: with _mask 4 and diff mask 2, nothing is redrawn.
      if ((e.GpioDiffMask & _mask) == 0) return;
      _onoff = (e.GpioMask & _mask) != 0;
      Render();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Render();
    }
  }
}
