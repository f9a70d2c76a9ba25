/*
 * Drives an Indicator and three PushButton controls on shown forms and checks them against the
 * simulated board that Bed provides. The indicator test reads the colour painted at the bulb's
 * centre off the screen, so each form must stay shown and visible while it is sampled. The
 * push-button tests read Bed.Board.Levels masked with 0x70, so only Gpio4, Gpio5 and Gpio6 (bits
 * 0x10, 0x20 and 0x40) are compared.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using WeltaNor.Controls;
using Xunit;

namespace WeltaNor.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Copies the one screen pixel under the control's centre into a 1×1 bitmap and returns its
        /// colour, so the result is whatever is really on screen there, including any window lying
        /// over the control.
        /// </summary>
        static Color Pixel(Control c)
        {
            using (var b = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(b))
            {
                g.CopyFromScreen(c.PointToScreen(new Point(c.Width / 2, c.Height / 2)), Point.Empty, b.Size);
                return b.GetPixel(0, 0);
            }
        }

        [Fact]
        public void IndicatorBulbFollowsItsPin()
        {
            // Setting every direction bit leaves all pins as inputs that the board drives, and
            // Drive(0) starts them all low.
            Bed.Device.Configure(0xff);
            Bed.Drive(0);
            var form = new Form();
            var bulb = new Indicator { Pin = Device.Pin.Gpio3, Bulb = Indicator.BulbSize.XL, Color = Indicator.BulbColor.Green };
            form.Controls.Add(bulb);
            try
            {
                form.Show();
                // The XL bulb size gives a 48×48 control.
                Assert.Equal(new Size(48, 48), bulb.Size);
                // Gray (128,128,128) is the unlit bulb while Gpio3 is low; Bed.Until polls until
                // the repaint shows it.
                Bed.Until(() => Pixel(bulb).ToArgb() == Color.FromArgb(128, 128, 128).ToArgb());
                // 0x08 is bit 3, which is Gpio3, so the green bulb lights and paints Lime.
                Bed.Board.Drive(0x08);
                Bed.Until(() => Pixel(bulb).ToArgb() == Color.Lime.ToArgb());
                // With ActiveHigh false the same high level reads as off; Invalidate requests the
                // repaint that shows the inverted reading.
                bulb.ActiveHigh = false;
                bulb.Invalidate();
                Bed.Until(() => Pixel(bulb).ToArgb() == Color.FromArgb(128, 128, 128).ToArgb());
                // Driving the pin low now lights the inverted bulb.
                Bed.Drive(0);
                Bed.Until(() => Pixel(bulb).ToArgb() == Color.Lime.ToArgb());
            }
            finally { form.Close(); }
        }

        [Fact]
        public void PushButtonsDriveTheirPins()
        {
            Bed.Device.Configure(0xff);
            var form = new Form();
            var momentary = new PushButton { Pin = Device.Pin.Gpio4, Type = PushButton.SwitchType.Momentary, Label = "Hold" };
            var sticky = new PushButton { Pin = Device.Pin.Gpio5, Type = PushButton.SwitchType.Sticky, IdleState = PushButton.IdleStateType.DefaultClosed };
            var toggling = new PushButton { Pin = Device.Pin.Gpio6, Type = PushButton.SwitchType.Toggling };
            form.Controls.AddRange(new Control[] { momentary, sticky, toggling });
            try
            {
                form.Show();
                Assert.Equal("Hold", momentary.Controls[0].Text);
                // At rest only Gpio5 (0x20) is high: the sticky button is DefaultClosed, so it
                // idles high, while the momentary and toggling buttons idle low.
                Assert.Equal(0x20, Bed.Board.Levels & 0x70);

                var mouse = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
                // OnMouseDown and OnMouseUp are protected, so they are called through reflection
                // on the button's inner control to simulate holding it; Gpio4 is high (0x30 in
                // all) only while it is held.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(momentary.Controls[0], new object[] { mouse });
                Assert.Equal(0x30, Bed.Board.Levels & 0x70);
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(momentary.Controls[0], new object[] { mouse });
                Assert.Equal(0x20, Bed.Board.Levels & 0x70);

                ((CheckBox)sticky.Controls[0]).CheckState = CheckState.Checked;
                // Checking the DefaultClosed sticky button opens it, so Gpio5 drops low;
                // unchecking it brings it back to 0x20.
                Assert.Equal(0x00, Bed.Board.Levels & 0x70);
                ((CheckBox)sticky.Controls[0]).CheckState = CheckState.Unchecked;
                Assert.Equal(0x20, Bed.Board.Levels & 0x70);

                ((Button)toggling.Controls[0]).PerformClick();
                // Each click flips Gpio6: the first raises it (0x20 + 0x40 = 0x60), and the second
                // lowers it again.
                Assert.Equal(0x60, Bed.Board.Levels & 0x70);
                ((Button)toggling.Controls[0]).PerformClick();
                Assert.Equal(0x20, Bed.Board.Levels & 0x70);
            }
            finally { form.Close(); }

            // The closed form's buttons let their pins go to the next form's.
            form = new Form();
            var again = new PushButton { Pin = Device.Pin.Gpio6, Type = PushButton.SwitchType.Toggling };
            form.Controls.Add(again);
            try
            {
                form.Show();
                ((Button)again.Controls[0]).PerformClick();
                // Only Gpio6's bit is compared here.
                Assert.Equal(0x40, Bed.Board.Levels & 0x40);
            }
            finally { form.Close(); }
        }
    }
}
