/*
 * A Port whose Value setter drives the pin. Under the device's _sync lock it calls AlterGPIO with
 * the port's Mask as the first argument for true and as the second for false. Reads return the
 * base Value.
 */
using System;

namespace WeltaNor
{
    public class OutputPort : Port
    {
        public OutputPort(Device.Pin pin, bool defaultValue = false, Trigger eventTrigger = Trigger.Disabled, string name = null) : base(pin, eventTrigger, defaultValue, name) {}

        new public Boolean Value
        {
            get
            {
                return base.Value;
            }

            set
            {
                lock (_ppu._sync)
                {
                    if (value)
                    {
                        _ppu.AlterGPIO(Mask, 0);
                    }
                    else
                    {
                        _ppu.AlterGPIO(0, Mask);
                    }
                }
            }
        }

        public void Write(bool value)
        {
            Value = value;
        }
    }
}
