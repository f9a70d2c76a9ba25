/*
 * Puts a clickable button on a form and makes it drive an output pin. On load it builds one of
 * three inner buttons according to Type, docks it to fill the control and, outside the designer,
 * opens an OutputPort on Pin under the control's name. Each inner button writes through the shared
 * _port and reads _activehigh to decide which value means pressed. IdleState is only another view
 * of that polarity flag, and Dispose closes the port together with the designer components.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using static WeltaNor.Port;

namespace WeltaNor.Controls
{
    public class PushButton : ControlBase
    {
        #region Initialize

        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The pin is let go with the control, so a new button can take it.
            if (disposing && (_port != null))
            {
                _port.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.Control _btn;
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // NewSwitch
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "NewSwitch";
            this.Size = new System.Drawing.Size(85, 23);
            this.ResumeLayout(false);

        }
        #endregion

        public PushButton()
        {
            InitializeComponent();
        }

        public enum IdleStateType
        {
            DefaultOpen,
            DefaultClosed,
        }

        public enum SwitchType
        {
            Momentary,
            Sticky,
            Toggling
        }

        /// <summary>
        /// True means pressing writes true. IdleState DefaultOpen sets it true and DefaultClosed
        /// sets it false.
        /// </summary>
        private bool _activehigh = true;
        private Device.Pin _pin;
        private SwitchType _type;
        private OutputPort _port;
        private string _label;

        public Device.Pin Pin
        {
            get { return _pin; }
            set { _pin = value; }
        }

        public OutputPort Port
        {
            get { return _port; }
        }

        public IdleStateType IdleState
        {
            get
            {
                if (!_activehigh)
                    return IdleStateType.DefaultClosed;
                else
                    return IdleStateType.DefaultOpen;
            }
            // Only the flag changes here. OnLoad reads it once to build the port, while the inner
            // buttons read it on every event.
            set { _activehigh = value == IdleStateType.DefaultOpen; }
        }

        public SwitchType Type
        {
            get { return _type; }
            set { _type = value; }
        }
        
        public string Label
        {
            // After load the inner button's Text is the value that counts. Before that, the stored
            // _label is returned.
            get
            {
                if( _btn!= null )
                    return _btn.Text;
                else return _label;
            }
            set 
            {
                _label = value;
                if (_btn != null)
                    _btn.Text = _label;
            }
        }

        protected override void Attach(bool attach)
        {
            base.Attach(attach);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Type is read only at load, so changing it later does not rebuild the button. The
            // default branch covers Toggling and any other value.
            switch (Type)
            {
                case SwitchType.Sticky:
                    _btn = new StickyButton(this);
                    break;
                case SwitchType.Momentary:
                    _btn = new MomentaryButton(this);
                    break;
                default:
                    _btn = new ToggleButton(this);
                    break;
            } 
            this.Controls.Add(_btn);
            _btn.Dock = DockStyle.Fill;
            _btn.Text = Label;
            // The port is opened only at run time. The port constructor is given the inverse of
            // the active level.
            if (!DesignMode)
                    _port = new OutputPort(Pin, !_activehigh, WeltaNor.Port.Trigger.Toggle , this.Name);
        }

        private class MomentaryButton : Button
        {
            private PushButton _sw;
            /// <summary>
            /// 0 means released, 1 means pressed with the pin active, and 2 means still held but
            /// the pointer has left the button, so the pin is back to idle.
            /// </summary>
            private int _state;
            public MomentaryButton(PushButton sw)
                : base()
            {
                _sw = sw;
                Text = _sw.Label;
            }
            protected override void OnMouseDown(MouseEventArgs mevent)
            {
                base.OnMouseDown(mevent);
                _sw._port.Value = _sw._activehigh;
                _state = 1;
            }
            protected override void OnMouseUp(MouseEventArgs mevent)
            {
                base.OnMouseUp(mevent);
                // The idle value is written only from state 1. Releasing after a drag-out (state
                // 2) writes nothing, because the pin is already idle.
                if (_state == 1)
                    _sw._port.Value = !_sw._activehigh;
                _state = 0;
            }
            protected override void OnKeyDown(KeyEventArgs kevent)
            {
                base.OnKeyDown(kevent);
                if (kevent.KeyCode == Keys.Space)
                {
                    _sw._port.Value = _sw._activehigh;
                    _state = 1;
                }
            }
            protected override void OnKeyUp(KeyEventArgs kevent)
            {
                base.OnKeyUp(kevent);
                if (kevent.KeyCode == Keys.Space)
                {
                    if (_state == 1)
                        _sw._port.Value = !_sw._activehigh;
                    _state = 0;
                }
            }
            /// <summary>
            /// For example, press (active, 1), drag out (idle, 2), drag back in (active, 1), then
            /// release (idle, 0). Mouse-move events never start a press from state 0.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs mevent)
            {
                base.OnMouseMove(mevent);
                if (this.ClientRectangle.Contains(mevent.X, mevent.Y))
                {
                    if (_state == 2)
                    {
                        _sw._port.Value = _sw._activehigh;
                        _state = 1;
                    }
                }
                else
                {
                    if (_state == 1)
                    {
                        _sw._port.Value = !_sw._activehigh;
                        _state = 2;
                    }
                }
            }
        }

        private class ToggleButton : Button
        {
            PushButton _sw;
            public ToggleButton(PushButton sw)
                : base()
            {
                _sw = sw;
                Text = _sw.Label;
            }
            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                // Each click inverts the port's current value, whatever the polarity. The first
                // value therefore depends on how the port was opened.
                _sw._port.Value = !_sw._port.Value;
            }
        }

        private class StickyButton : CheckBox
        {
            PushButton _sw;
            public StickyButton(PushButton sw)
                : base()
            {
                Appearance = System.Windows.Forms.Appearance.Button;
                TextAlign = ContentAlignment.MiddleCenter;
                _sw = sw;
                Text = _sw.Label;
            }
            protected override void OnCheckStateChanged(EventArgs e)
            {
                base.OnCheckStateChanged(e);
                // The pin holds the active level exactly while the box is checked. Active-high
                // with the box checked writes true; active-low with the box checked writes false.
                _sw._port.Value = _sw._activehigh == Checked;
            }
        }
    }
}
