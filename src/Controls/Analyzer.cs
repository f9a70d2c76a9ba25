/*
 * Shows the eight GPIO bits of the current device as a scrolling timing trace, with a time axis
 * and a readout of one chosen sample. Current_OnGpioChanged queues device changes. A 20 ms timer
 * started by Attach moves them into a ring buffer, padded to ten samples per tick. It then shifts
 * an off-screen buffer left and draws the newest sample as a column near its right edge. The
 * buffer is copied to the panel on each tick and on paint. InitLayout must run before the first
 * tick, since it creates the buffer, the scroller and the panel graphics.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace WeltaNor.Controls
{
    public class Analyzer : ControlBase
    {
        private System.ComponentModel.IContainer components;
        private Panel pnlDisplay;
        private ToolTip toolTip1;
        private Panel pnlMarker;
        /// <summary>
        /// Off-screen surface the whole display is drawn into; RenderBuffer and RenderDisplay both
        /// lock it, so a copy to the screen never sees a half-drawn column.
        /// </summary>
        private BufferedGraphics _buf;
        private Graphics _gpx;
        /// <summary>
        /// Ring of the last 4096 samples, newest at index 0; the ticker, the marker lookup and
        /// RenderBuffer lock it.
        /// </summary>
        private SampleMemory _mem;
        private Timer _refreshtimer;
        private Sample _soi;
        /// <summary>
        /// Turnover seen at the last render, so RenderBuffer draws at most once per batch of new
        /// samples.
        /// </summary>
        private int _lastmem;
        private int _offset;
        private Font afont = new Font("Consolas", 8.25f);
        private Scroller _scroller;
        private ulong _ticks;

        /// <summary>
        /// Readings from the device event wait here until the next tick; every access locks the
        /// queue itself.
        /// </summary>
        private Queue<Sample> _readings = new Queue<Sample>(32);
        /// <summary>
        /// Pens 0 to 7 draw the levels of rows Gpio7 down to Gpio0, in the same order as _vpens,
        /// which draws the edges and labels.
        /// </summary>
        private Pen[] _pens = new Pen[9] {
            new Pen(Color.FromArgb(224, Color.Red), 3f),
            new Pen(Color.FromArgb(224, Color.Green), 3f),
            new Pen(Color.FromArgb(224, Color.Blue), 3f),
            new Pen(Color.FromArgb(224, Color.Yellow), 3f),
            new Pen(Color.FromArgb(224, Color.BlueViolet), 3f),
            new Pen(Color.FromArgb(224, Color.White), 3f),
            new Pen(Color.FromArgb(224, Color.Cyan), 3f),
            new Pen(Color.FromArgb(224, Color.Fuchsia), 3f),
            new Pen(Color.FromArgb(172, Color.Gray), 2f)
        };
        private Pen[] _vpens = new Pen[8] { Pens.Red, Pens.Green, Pens.Blue, Pens.Yellow, Pens.BlueViolet, Pens.White, Pens.Cyan, Pens.Fuchsia };

        public Analyzer()
        {
            this.InitializeComponent();
            _mem = new SampleMemory(4096);
            // Seeds the ring with the current pin state so _mem[0] is not null when the first tick
            // pads with its mask.
            _mem.Add(new Sample() { mask = WeltaNor.Device.Current.ReadGPIO() });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing && _buf != null)
            {
                // The drawing surfaces from InitLayout, the font and the refresh timer go too.
                _buf.Dispose();
                _gpx.Dispose();
                afont.Dispose();
                _refreshtimer?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pnlDisplay = new Panel();
            this.pnlMarker = new Panel();
            this.toolTip1 = new ToolTip(this.components);
            this.pnlDisplay.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlDisplay
            // 
            this.pnlDisplay.BackColor = Color.Transparent;
            this.pnlDisplay.CausesValidation = false;
            this.pnlDisplay.Controls.Add(this.pnlMarker);
            this.pnlDisplay.Cursor = Cursors.Cross;
            this.pnlDisplay.Location = new Point(3, 3);
            this.pnlDisplay.Name = "pnlDisplay";
            this.pnlDisplay.Size = new Size(701, 352);
            this.pnlDisplay.TabIndex = 0;
            // 
            // pnlMarker
            // 
            this.pnlMarker.BackColor = Color.GreenYellow;
            this.pnlMarker.CausesValidation = false;
            this.pnlMarker.Enabled = false;
            this.pnlMarker.Location = new Point(118, 49);
            this.pnlMarker.Name = "pnlMarker";
            this.pnlMarker.Size = new Size(1, 450);
            this.pnlMarker.TabIndex = 11;
            this.pnlMarker.Visible = false;
            // 
            // toolTip1
            // 
            this.toolTip1.IsBalloon = true;
            this.toolTip1.ToolTipTitle = "Detta är ett test...";
            // 
            // Analyzer
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.Controls.Add(this.pnlDisplay);
            this.Name = "Analyzer";
            this.Size = new Size(725, 460);
            this.pnlDisplay.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        protected override void InitLayout()
        {
            base.InitLayout();

            _gpx = pnlDisplay.CreateGraphics();
            _gpx.SmoothingMode = SmoothingMode.HighSpeed;
            // The buffer spans the whole control client area, not just the panel, and is drawn
            // through the panel's graphics.
            _buf = BufferedGraphicsManager.Current.Allocate(_gpx, this.ClientRectangle);

            
            Font font = SystemFonts.DefaultFont;
            float width = _buf.Graphics.VisibleClipBounds.Width;

            
            // Nine baselines 26 pixels apart at y 30, 56, up to 238; the first eight are rows
            // Gpio7 to Gpio0, highest bit first, and the last is the time axis.
            for (int i = 0, y = 30; i < 9; i++) {
                _buf.Graphics.DrawLine(Pens.DarkGray, 10, y, 700, y);
                if (i != 8)
                {
                    _buf.Graphics.DrawString(String.Format("Gpio{0}", 7-i), font, _vpens[i].Brush, 640, y - font.Height - 3);
                }
                else
                {
                    _buf.Graphics.DrawString("Time", font, Brushes.White, 640, y - font.Height - 3);
                }
                y += 26;
            }

            // Created after the static grid is drawn. With the panel's designed width of 701 the
            // bitmap is 641 pixels wide, so labels drawn from x 640 on stay out of the shifted
            // area.
            _scroller = new Scroller(pnlDisplay, _buf);

            pnlDisplay.MouseMove += new MouseEventHandler(pnlDisplay_MouseMove);
            pnlDisplay.MouseEnter += new EventHandler(pnlDisplay_MouseEnter);
            pnlDisplay.MouseLeave += new EventHandler(pnlDisplay_MouseLeave); 
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            this.RenderDisplay(_gpx);
        }
        
        private void pnlDisplay_MouseEnter(object sender, EventArgs e)
        {
            // The marker covers only the 250-pixel trace area; entering lower down leaves it
            // hidden until MouseMove crosses back up.
            Point pt = pnlDisplay.PointToClient(Cursor.Position);
            if (pt.Y < 250)
            {
                pnlMarker.Location = new Point(pt.X, 0);
                pnlMarker.Height = 250;
                pnlMarker.Visible = true;
            }
        }

        private void pnlDisplay_MouseMove(object sender, MouseEventArgs e)
        {
            // Shows the marker on entering the trace area and hides it below y 250; only while it
            // is visible does moving it choose the readout sample.
            if (!pnlMarker.Visible)
            {
                if (e.Y < 250)
                {
                    pnlMarker.Location = new Point(e.X, 0);
                    pnlMarker.Height = 250;
                    pnlMarker.Visible = true;
                }
                else return;
            }
            else if (e.Y >= 250)
            {
                pnlMarker.Visible = false;
                return;
            }

            pnlMarker.Location = new Point(e.X, 0);
            SetSOIByPoint(pnlMarker.Location);
        }

        private void pnlDisplay_MouseLeave(object sender, EventArgs e)
        {
            pnlMarker.Visible = false;
        }

        protected override void Attach(bool attach)
        {
            base.Attach(attach);
            if (attach)
            {
                // Every attach makes a new timer; detaching only stops it, and Dispose releases
                // the last one.
                WeltaNor.Device.Current.OnGpioChanged += new WeltaNor.Device.GpioChanged(Current_OnGpioChanged);
                _refreshtimer = new Timer();
                _refreshtimer.Interval = 20;
                _refreshtimer.Tick += new EventHandler(ticker);
                _refreshtimer.Start();
            }
            else
            {
                _refreshtimer.Stop();
                WeltaNor.Device.Current.OnGpioChanged -= new WeltaNor.Device.GpioChanged(Current_OnGpioChanged);
            }
        }

        private void SetSOIByPoint(Point point)
        {
            // The newest column is drawn at x 608, and each tick moves the trace 2 pixels left and
            // adds 10 samples. For example, x 600 shows the sample from 4 ticks back.
            int ticks = Math.Max(0, 608 - point.X) / 2;
            lock (_mem) _soi = _mem[-10 * ticks];
        }

        private void ticker(object sender, EventArgs e)
        {
            Sample sample=null;
            byte diff = 0;
            int i = 0;
            // Takes at most ten queued readings per tick, and any more wait for later ticks. Their
            // diff bits are ORed so the padding samples still mark the edge.
            for (; i < 10 && _readings.Count > 0; i++)
            {
                lock (_readings) _mem.Add(sample = _readings.Dequeue());

                diff |= sample.diff;
            }
            
            // Pads the tick up to ten samples by repeating the newest mask, so time keeps moving
            // while the pins are idle; two readings leave eight copies of the second one's mask.
            for (; i < 10; i++)
            {
                lock (_mem) _mem.Add(sample = new Sample() { diff = diff, mask=_mem[0].mask});
            }
            // sample is always set here, because the two loops together run 10 times. While the
            // marker is shown, the readout keeps the sample under it.
            if (!pnlMarker.Visible) _soi = sample;
            RenderBuffer(true);
        }

        private void Current_OnGpioChanged(object sender, WeltaNor.Device.GpioChangedEventArgs e)
        {
            lock (_readings) _readings.Enqueue(new Sample() { mask = e.GpioMask, diff = e.GpioDiffMask });
        }

        private void RenderBuffer(bool renderDisplay)
        {
            lock (_mem)
            {
                lock (_buf)
                {
                    int currentTurn = _mem.Turnover;
                    // An unchanged turnover means no sample was added since the last draw, so
                    // nothing shifts.
                    if (currentTurn == _lastmem) return;
                
                    _scroller.ShiftLeft(2);
                
                    Sample sample = _mem[_offset];
                    if (sample == null) return;
                
                    Graphics g = _buf.Graphics;
                    for (int i = 0, b = 0x80, y = 30; i < 8; i++)
                    {
                        // A high bit draws the level 20 pixels above the row's baseline and a low
                        // bit 2 pixels above; the short segment fills the column freed by the
                        // shift.
                        int height = ((sample.mask & b) == 0) ? 2 : 20;
                        g.DrawLine(_pens[i], 608, y - height, 610, y - height);
                        // A changed bit adds a vertical edge joining the low and high levels.
                        if ((sample.diff & b) != 0) g.DrawLine(_vpens[i], 608, y - 20, 608, y - 2);
                        b >>= 1;
                        y += 26;
                    }

                    // Every fifth tick gets an axis mark. Multiples of 5 alternate even and odd,
                    // so ticks 0, 10 and 20 get a tall mark with a two-digit label, and 5, 15 and
                    // 25 a short one; the label wraps from 99 to 00.
                    if (_ticks % 5 == 0)
                    {
                        int height = ((_ticks & 1) != 0) ? 6 : 12;
                        g.DrawLine(Pens.DarkGray, 609, 238, 609, 238 - height);
                        if (height == 12)
                        {
                            string label = String.Format("{0:00}", _ticks % 100);
                            g.DrawString(label, afont, Brushes.White, 600, 214);
                        }
                    }

                    if (_soi != null)
                    {
                        // Clears the readout strip from y 320 down before writing the chosen
                        // sample's time and value.
                        Rectangle sr = new Rectangle(0, 320, (int)_gpx.ClipBounds.Width, (int)_gpx.ClipBounds.Height - 320);
                        g.FillRectangle(Brushes.Black, sr);

                        // Argument 2 is the mask, printed both as two hex digits and as three
                        // decimal digits.
                        string descr=String.Format("Time : {0}\nValue: 0b{1} 0x{2:X2} 0d{2:000}",
                            _soi.time.ToString(), Util.ToBin(_soi.mask), _soi.mask);

                        g.DrawString(descr, afont, Brushes.YellowGreen, 100, 320);
                    }

                    if (renderDisplay) this.RenderDisplay(_gpx);

                    // Counts drawn columns, not timer events, so the axis marks stay aligned with
                    // the scrolled trace.
                    _ticks++;
                    _lastmem = currentTurn;
                }
            }
        }

        private void RenderDisplay(Graphics targetGpx)
        {
            if (this.IsHandleCreated)
            {
                lock (_buf)
                {
                    _buf.Render(targetGpx);
                }
            }
        }

        #region SampleMemory         
        /// <summary>
        /// Fixed-size ring addressed relative to its newest entry. Index 0 is the newest, negative
        /// indexes go back in time, and masking with size minus one wraps them: with 4096 slots and
        /// head 5, index -10 reads slot 4091. Slots never written read as null.
        /// </summary>
        private class SampleMemory
        {
            private Sample[] _buf;
            private int _turnover;
            private int _and;

            public SampleMemory(int size2pow)
            {
                // Rounds the size down to a power of two so the mask wraps correctly; 5000 gives
                // 4096.
                int p = (int)Math.Floor(Math.Log(size2pow) / Math.Log(2));
                _buf = new Sample[1 << p];
                _and = _buf.Length - 1;
            }

            public int Turnover
            {
                get { return _turnover; }
            }
            
            private int _head = -1;
            public int Capacity
            {
                get { return _buf.Length; }
            }

            public void Add(Sample sample)
            {
                _head++;
                _head &= _and;
                _buf[_head] = sample;
                _turnover++;
            }

            public Sample this[int i]
            { 
                get { return _buf[(_head+i) & _and]; }
            }
        }
        #endregion

        #region Sample        
        /// <summary>
        /// One snapshot of the eight pins: mask holds their levels, diff the bits that changed, and
        /// time is set when the object is created.
        /// </summary>
        private class Sample
        {
            public byte mask;
            public byte diff;
            public DateTime time = DateTime.Now;
        }
        #endregion

        #region Scroller        
        private class Scroller
        {
            private BufferedGraphics _buf;
            private Graphics _bgp;
            private Bitmap _bmp;
            private Graphics _gpx;
            private Region _bdr;

            public Scroller(Control display, BufferedGraphics buffer)
            {
                _buf = buffer;
                _bgp = _buf.Graphics;

                Rectangle bounds = display.ClientRectangle;

                // The bitmap covers the trace rows and the time axis, 244 pixels tall, leaving out
                // the 60 rightmost pixels and the readout strip below.
                _bmp = new Bitmap(bounds.Width - 60, 244, _bgp);
                _gpx = Graphics.FromImage(_bmp);
                GraphicsUnit pageunit = _gpx.PageUnit;
                _bdr = new Region(_bmp.GetBounds(ref pageunit));
            }

            public void ShiftLeft(int pixels)
            {
                // Copies the current buffer into the bitmap, then draws it back shifted left, so
                // the oldest column drops off at x 0 before RenderBuffer adds the new one.
                _buf.Render(_gpx);
                _bgp.DrawImageUnscaled(_bmp, -pixels, 0);
            }

            public Region BoundingRegion
            {    
                get{return _bdr;}
            }
        }
        #endregion

        protected internal override void SetBusy(bool busy)
        {
        }
    }
}
