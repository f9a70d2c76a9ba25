/*
 * Pin properties that each own bits of the current profile's masks: SSPND, USBCFG, RxLed and TxLed
 * own one bit each in GpioAltMask (0x80, 0x40, 0x08, 0x04), and HwFlowControl owns bit 0 of
 * GpioOptMask. Constructors read the starting Enabled state, HwFlowControl from a full device
 * read. Modify sets or clears the bit on the profile it is given. The two LEDs share RxTxLed,
 * which also keeps a blink mode in bits 5–7 of GpioOptMask.
 */
namespace WeltaNor.Property
{
    public class SSPND : Property
    {
        internal SSPND() : base(Device.Pin.Gpio0)
        {
            Enabled = !((_ppu.ProfileManager.Profiles.Current.GpioAltMask & 0x80) == 0);
        }

        internal override void Modify(ProfileManager.Profile profile, bool enable)
        {
            if (enable)
            {
                profile.GpioAltMask |= 0x80;
            }
            else
            {
                // ANDing with 0x7f clears only bit 7, e.g. 0xc5 becomes 0x45.
                profile.GpioAltMask &= 0x7f;
            }
        }
    }

    public class USBCFG : Property
    {
        internal USBCFG() : base(Device.Pin.Gpio1)
        {
            Enabled = !((_ppu.ProfileManager.Profiles.Current.GpioAltMask & 0x40) == 0);
        }

        internal override  void Modify(ProfileManager.Profile profile, bool enable)
        {
            if (enable)
            {
                profile.GpioAltMask |= 0x40;
            }
            else
            {
                // 0xbf clears only bit 6, so bit 7, owned by SSPND, is kept.
                profile.GpioAltMask &= 0xbf;
            }
        }
    }

    public abstract class RxTxLed : Property
    {
        /// <summary>
        /// Stored in bits 5–7 of GpioOptMask: 0x00 is fast, 0x20 is slow and 0xc0 is toggle.
        /// </summary>
        public enum BlinkMode
        {
            Fast100ms = 0,
            Slow200ms = 1,
            Toggle = 2
        }

        /// <summary>
        /// Read and written under _ppu._sync by Blinking, and turned into bits 5–7 of GpioOptMask
        /// by Modify.
        /// </summary>
        protected BlinkMode _blinking;

        internal RxTxLed(Device.Pin pin) : base(pin)
        {
            // Only bits 5–7 matter: 0x20 is slow and any of 0x40, 0x80 or 0xc0 counts as toggle.
            // 0x60, 0xa0 and 0xe0 match no case, leaving _blinking at its default, Fast100ms.
            switch (_ppu.ProfileManager.Profiles.Current.GpioOptMask & 0xe0)
            {
                case 0:
                    _blinking = BlinkMode.Fast100ms;
                    break;

                case 64:
                case 128:
                case 192:
                    _blinking = BlinkMode.Toggle;
                    break;

                case 32:
                    _blinking = BlinkMode.Slow200ms;
                    break;
            }
        }

        internal override void Modify(ProfileManager.Profile profile, bool enable)
        {
            // The mode bits are written whatever enable is. Each case first clears bits 5–7 with
            // 0x1f so the old mode cannot mix with the new, e.g. 0x21 set to toggle gives 0xc1.
            switch (_blinking)
            {
                case BlinkMode.Fast100ms:
                    profile.GpioOptMask &= 0x1f;
                    break;

                case BlinkMode.Slow200ms:
                    profile.GpioOptMask &= 0x1f;
                    profile.GpioOptMask |= 0x20;
                    break;

                case BlinkMode.Toggle:
                    profile.GpioOptMask &= 0x1f;
                    profile.GpioOptMask |= 0xc0;
                    break;
            }
        }

        public virtual BlinkMode Blinking
        {
            set
            {
                BlinkMode saved;

                lock (_ppu._sync)
                {
                    saved = _blinking;

                    _blinking = value;

                    // A changed mode on an enabled LED turns Enabled off and back on, so the new
                    // value goes through Enabled's setter; when disabled, only the field changes.
                    if (Enabled && (saved != value))
                    {
                        Enabled = false;
                        Enabled = true;
                    }
                }
            }

            get
            {
                lock (_ppu._sync)
                {
                    return _blinking;
                }
            }
        }
    }

    public sealed class RxLed : RxTxLed
    {
        internal RxLed() : base(Device.Pin.Gpio6)
        {
            Enabled = !((_ppu.ProfileManager.Profiles.Current.GpioAltMask & 0x8) == 0);
        }

        internal override void Modify(ProfileManager.Profile profile, bool enable)
        {
            // The shared blink bits are written before this LED's own GpioAltMask bit.
            base.Modify(profile, enable);

            if (enable)
            {
                profile.GpioAltMask |= 0x8;
            }
            else
            {
                profile.GpioAltMask &= 0xf7;
            }
        }
    }

    public sealed class TxLed : RxTxLed
    {
        internal TxLed() : base(Device.Pin.Gpio7)
        {
            Enabled = !((_ppu.ProfileManager.Profiles.Current.GpioAltMask & 0x4) == 0);
        }

        internal override void Modify(ProfileManager.Profile profile, bool enable)
        {
            base.Modify(profile, enable);

            if (enable)
            {
                profile.GpioAltMask |= 0x4;
            }
            else
            {
                // 0xfb clears only bit 2, so RxLed's bit 3 is left as it was.
                profile.GpioAltMask &= 0xfb;
            }
        }
    }

    public class HwFlowControl : Property
    {
        internal HwFlowControl() : base(Device.Pin.nap0)
        {
            byte[] bytes;

            lock (_ppu._sync)
            {
                // State comes from bit 0 of byte 8 in the full device read, the options byte that
                // Modify writes in the profile's GpioOptMask.
                bytes = _ppu.ReadAll();

                Enabled = !((bytes[8] & 0x01) == 0);
            }
        }

        internal override  void Modify(ProfileManager.Profile profile, bool enable)
        {
            if (enable)
            {
                profile.GpioOptMask |= 0x1;
            }
            else
            {
                // 0xfe clears only bit 0, so the LED blink bits 5–7 in the same byte are kept.
                profile.GpioOptMask &= 0xfe;
            }
        }
    }
}
