/*
 * Public contracts through which callers use the expander: single pins as ports, runs of
 * consecutive pins as a bus, or the whole chip word through a direct interface. Each contract is
 * implemented by a private class in MCP23S17 (_Port and its subclasses, _Bus, _DirectInterface,
 * _DataBuffer). The three delegates carry interrupt notifications from the driver's worker thread
 * or IRQ handler to user code. Ports and busses can coexist, but the driver refuses a direct
 * interface while any port exists, and refuses ports while one is claimed.
 */
using System;
using System.Collections.Generic;

namespace WeltaNor.Toolkit
{
    public partial class MCP23S17
    {
        /// <summary>
        /// The mask and value arrive already cut to the bus pins and shifted down, so bit 0 is the
        /// bus's lowest pin.
        /// </summary>
        public delegate void BusInterrupt (UInt16 interruptmask, UInt16 value, DateTime time);
        /// <summary>
        /// Receives the raw 16-bit interrupt flag and capture words, neither masked nor shifted.
        /// </summary>
        public delegate void DirectInterrupt(UInt16 mask, UInt16 value, DateTime time);
        /// <summary>
        /// value is the captured level of that one pin when the interrupt was read.
        /// </summary>
        public delegate void PortInterrupt(Pins pin, bool value, DateTime time);

        public interface PinArray : System.Collections.IEnumerable
        {
             Pins this[int index]
             {
                get;
             }

             int Count
             {
                get;
             }
        }

        public interface PortArray : System.Collections.IEnumerable
        {
             Port this[int index]
             {
                 get;
             }

             int Count
             {
                get;
             }
        }

        public interface Port : IDisposable
        {
            Pins Pin 
            { 
                get; 
            }

            string Name
            {
                get;
            }

            bool Value
            {
                get;
            }

            /// <summary>
            /// Each element is one sample of the pin's level; offset and length index the bool
            /// array.
            /// </summary>
            void BurstRead(bool[] values);
            void BurstRead(bool[] values, int offset, int length);

            /// <summary>
            /// Null while the port stands alone; set when the port joins a bus and cleared when
            /// that bus is disposed.
            /// </summary>
            Bus Bus
            {
                get;
            }
        }

        public interface InputPort : Port, IDisposable
        {
        }

        public interface InterruptPort : InputPort, IDisposable
        {
            event PortInterrupt OnInterrupt;

            bool EnableInterrupts
            {
                get;
                set;
            }
        }

        public interface OutputPort : Port, IDisposable
        {
            /// <summary>
            /// Setting it does a read-modify-write of the whole GPIO word, changing only this pin's
            /// bit.
            /// </summary>
            bool Value
            {
                get;
                set;
            }

            void BurstWrite (bool[] values);
            void BurstWrite (bool[] values, int offset, int length);
        }

        public interface Bus : IDisposable
        {
            event BusInterrupt OnInterrupt;

            PinArray Pins { get; }
            PortArray Ports { get; }

            /// <summary>
            /// Number of pins in the bus, which is also the number of significant bits in Value.
            /// </summary>
            int Width
            {
                get;
            }

            string Name
            {
                get;
            }

            UInt16 Value
            {
                get;
                set;
            }

            bool EnableInterrupts
            {
                get;
                set;
            }

            /*
             * Strictly only positive 16-bit is supported, callers should cast to signed if required.
             * 
             * Notice: the granularity is only 16 bits, data type wide ones must be down cast. 
             */
            void BurstRead(UInt16[] data);
            void BurstRead(UInt16[] data, int offset, int length);
            void BurstRead(byte[] data);
            void BurstRead(byte[] data, int offset, int length);
            void BurstWrite(UInt16[] data);
            void BurstWrite(UInt16[] data, int offset, int length);
            void BurstWrite(byte[] data);
            void BurstWrite(byte[] data, int offset, int length);
            /// <summary>
            /// With disposePins false the ports only leave the bus and stay registered; with true
            /// they are also released.
            /// </summary>
            void Dispose(bool disposePins);
        }

        public interface DataBuffer : IDisposable
        {
            int Length
            {
                get;
            }
    
            /// <summary>
            /// The index counts 16-bit words, which are stored big-endian.
            /// </summary>
            ushort this[int index]
            {
                get;
                set;
            }

            DataBuffer Clone();
        }

        public interface DirectInterface : IDisposable
        {
            event DirectInterrupt OnInterrupt;

            DataBuffer CreateDataBuffer(int length);
            DataBuffer CreateDataBuffer(ushort[] data);
            DataBuffer CreateDataBuffer(byte[] data);


            UInt16 Value
            {
                get;
                set;
            }

            /// <summary>
            /// Inputs and Outputs are bitwise complements of the same direction word.
            /// </summary>
            UInt16 Inputs
            {
                get;
                set;
            }

            UInt16 Outputs
            {
                get;
                set;
            }

            /// <summary>
            /// The implementation keeps only bits of pins that are inputs at the moment of the
            /// write.
            /// </summary>
            UInt16 InputsActiveLow
            {
                get;
                set;
            }

            UInt16 InputsInterrupt
            {
                get;
                set;
            }

            UInt16 InputsPullup
            {
                get;
                set;
            }

            /// <summary>
            /// offset and length count words of the buffer, not bytes.
            /// </summary>
            void ReadData(DataBuffer db);
            void ReadData(DataBuffer db, int offset, int length);

            void WriteData(DataBuffer db);
            void WriteData(DataBuffer db, int offset, int length);
        }
    }
}
