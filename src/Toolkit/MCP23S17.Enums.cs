/*
 * Flag values for the expander's sixteen GPIO pins and per-pin settings. Each Pins member is one
 * bit of the 16-bit register words, and Polarity and PullupMode are either an all-zero or an
 * all-one word.
 */
namespace WeltaNor.Toolkit { 
    public partial class MCP23S17
    {
        public enum Pins : ushort
        {
            GPIO_0 = 0x0001,
            GPIO_1 = 0x0002,
            GPIO_2 = 0x0004,
            GPIO_3 = 0x0008,
            GPIO_4 = 0x0010,
            GPIO_5 = 0x0020,
            GPIO_6 = 0x0040,
            GPIO_7 = 0x0080,
            GPIO_8 = 0x0100,
            GPIO_9 = 0x0200,
            GPIO_10 = 0x0400,
            GPIO_11 = 0x0800,
            GPIO_12 = 0x1000,
            GPIO_13 = 0x2000,
            GPIO_14 = 0x4000,
            GPIO_15 = 0x8000,
            /// <summary>
            /// GPIO_NONE is zero, so it matches no bit of any register mask.
            /// </summary>
            GPIO_NONE = 0x0000
        }

        public enum Polarity : ushort
        {
            ActiveHigh = 0x0000,
            ActiveLow = 0xffff
        }

        public enum PullupMode : ushort
        {
            Disabled = 0x0000,
            Pullup = 0xffff
        }

        /// <summary>
        /// _InterruptPort._ISR applies this mode in software: it skips a high captured level for
        /// EdgeLow and a low one for EdgeHigh.
        /// </summary>
        public enum InterruptMode : ushort
        {
            EdgeLow = 0x0001,       //* negative edge interrupt
            EdgeHigh = 0x0002,      //* positive edge interrupt
            EdgeBoth = 0x0003       //* "join" negative and positive interrupts
        }
    }
}
