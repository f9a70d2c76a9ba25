using System;
using System.Linq;
using System.Text;

namespace WeltaNor.Toolkit
{
    /// <summary>
    /// Encoder class providing control for a generic rotary encoder. Ghetto-blaster variety.
    /// </summary>
    public class Rotary
    {
        /// <summary>
        /// Delegate for watching the direction of rotation.
        /// </summary>
        public delegate void Rotation(bool upDown);

        /// <summary>
        /// Event handler for when rotation is detected.
        /// </summary>
        public event Rotation OnRotation;

        public enum Sensitivity
        {
            Low = 11,
            MediumLow = 8,
            Normal = 6,
            MediumHigh = 4,
            High = 1
        }

        /// <summary>
        /// Input port for one half of the encoder
        /// </summary>
        private InputPort rot0;

        /// <summary>
        /// Input port for the other half of the encoder.
        /// </summary>
        private InputPort rot1;

        /// <summary>
        /// Degree of resistance by the encoder before totaling a full rotation.
        /// </summary>
        private int _sensitivity;

        /// <summary>
        /// Flag to reverse the encoder reading.
        /// </summary>
        private bool _activeHigh;

        /// <summary>
        /// Stores the encoder's last reading.
        /// </summary>
        private byte _old_state = 0;
        private int _old_enc = 0;
        private int _count = 0;


        /// <summary>
        /// Lookup table for encoder readings.
        /// </summary>
        byte[] enc_states = new byte[] {
          0, 0xFF,    1,    0,
          1,    0,    0, 0xFF,
          0xFF,    0,    0,    1,
          0,    1, 0xFF,    0 };

        public Rotary(
            Device.Pin pin0, Device.Pin pin1, 
            Sensitivity sensitivity = Sensitivity.Normal, 
            bool activeHigh = true)
        {
            _sensitivity = (int)sensitivity;
            _activeHigh = activeHigh;

            rot0 = new InputPort(pin0, name:"rot0");
            rot0.OnValueChanged +=new Port.ValueChanged(OnValueChanged);

            rot1 = new InputPort(pin1, name:"rot1");
            rot1.OnValueChanged +=new Port.ValueChanged(OnValueChanged);
        }

        private void OnValueChanged(Port sender, Port.ValueChangedEventArgs e)
        {
            // Each pin that reads false sets its bit; activeHigh false flips both bits, so rot0
            // false and rot1 true gives 1, or 2 when inverted.
            int b = ((rot0.Value?0:1) | (rot1.Value?0:2))^(_activeHigh?0:3);

            // Keeps the previous pair in bits 2-3; only the low four bits are ever read.
            _old_enc <<= 2;
            _old_enc |= b;

            byte code = enc_states[_old_enc & 0x0F];

            // Without a subscriber no steps are counted, though the last code is still stored.
            if (code != 0 && OnRotation != null)
            {
                _count++;
                // Fires only on two matching nonzero codes in a row once the count reaches the
                // sensitivity; the count is not cleared when the direction changes.
                if (code == _old_state && _count >= _sensitivity)
                {
                    OnRotation(code == 1);
                    _count = 0;
                }
            }

            _old_state = code;
        }
    }
}
