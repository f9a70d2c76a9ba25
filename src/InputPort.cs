
/*
 * Wraps Port for a pin, named after the pin unless a name is given.
 */
namespace WeltaNor
{
    public class InputPort : Port
    {
        public InputPort(Device.Pin pin, Trigger eventTrigger = Trigger.Toggle, string name = null) : base(pin, eventTrigger, false, name ?? pin.ToString())
        {

        }

        /// <summary>
        /// Hides the base Value behind a getter-only property.
        /// </summary>
        new public bool Value
        {
            get
            {
                return base.Value;
            }
        }
    }
}
