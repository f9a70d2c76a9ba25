/*
 * Exposes NAP1 UART inversion as a property: the constructor reads bit 1 of byte 0x08 from
 * _ppu.ReadAll() into Enabled, and Modify sets or clears that bit in a profile's GpioOptMask.
 */
using static WeltaNor.Device;
using static WeltaNor.ProfileManager;
namespace WeltaNor.Property {
    /// <summary>
    /// Property for controlling NAP1 inversion
    /// </summary>
    public class InvertUartLogic : Property {
        internal InvertUartLogic() : base(Pin.nap1) {
            byte[] bytes;

            // Holding _ppu._sync keeps this read from interleaving with other code that takes the
            // same lock.
            lock (_ppu._sync) {
                bytes = _ppu.ReadAll();

                Enabled = ((bytes[0x08] & 0x02) != 0);
            }
        }

        internal override void Modify(Profile profile, bool enable) {
            if (enable) {
                profile.GpioOptMask |= 0x0002; // inverted UART logic
            } else {
                profile.GpioOptMask &= 0xFD; // inverted UART logic
            }
        }
    }
}
