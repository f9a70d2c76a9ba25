using System;
using static WeltaNor.ProfileManager;
using static WeltaNor.Device;

namespace WeltaNor.Toolkit
{
    /// <summary>
    /// I2C master using Port.Bus
    /// </summary>
    public class I2C: IDisposable
    {
        /// <summary>
        /// Bus value bit 1 drives SCL and bit 0 drives SDA; _stop writes 2 then 3, raising SDA
        /// while SCL is high.
        /// </summary>
        private Port.Bus _bus;
        private byte _addr;

        /// <summary>
        /// I2C bus creation
        /// </summary>
        /// <param name="scl">SCLpin clock</param>
        /// <param name="sda">SDA pin</param>
        /// <param name="address"> 7 bit I2C address</param>
        public I2C(Pin scl, Pin sda, byte address)
        {
            // Both pins start as outputs at true, so the lines are high before the first start
            // condition.
            new OutputPort(scl, true, Port.Trigger.Disabled, null);
            new OutputPort(sda, true, Port.Trigger.Disabled, null);

            _bus = new Port.Bus(new Pin[] { sda, scl });
            // The 7-bit address is pre-shifted: 0x50 becomes 0xA0, and _start ORs in 1 for a read,
            // giving 0xA1.
            _addr = (byte)(address << 1);
        }

        private Boolean _start(bool read)
        {
            _bus.Value = 3; // Both lines high, so a repeated start also has SDA to pull low
            _bus.Value = 2; // Start condition
            _bus.Value = 0;
            return _writebyte((byte)(_addr | (read ? 1 : 0))); // Write address + read/write
        }

        private void _stop()
        {
            _bus.Value = 2; // Stop condition
            _bus.Value = 3;
        }

        private  Boolean _writebyte(byte b)
        {
            // Bits go out most significant first as j walks the mask from 0x80 down to 0x01.
            for (Int32 i = 0, j = 0x80; i < 8; i++, j >>= 1) {
                if ((b & j) != 0) { 
                    _bus.Value = 1;
                    _bus.Value = 3; // SDA
                } else { 
                    _bus.Value = 2;
                } // SCL = 0
                _bus.Value = 0;
            }

            _bus.Value = 1; // SDA released for the slave's ACK
            _bus.Value = 3; // SCL = 1, the ACK clock
            // A low SDA here means the slave acknowledged the byte.
            Boolean ack = ((_bus.Value & 1) == 0); // SDA (0 == ACK)
            _bus.Value = 0; // SDA = 0

            if (ack) {
                return true;
            } else { 
                _stop(); // send stop to avoid locking the bus
                return false;
            }
        }

        private void _readbyte(out byte b, bool last)
        {
            b = 0;
            for (byte i = 0, j = 0x80; i < 8; i++, j >>= 1) {
                _bus.Value = 3; // SDA = Input
                if ((_bus.Value & 1) != 0) { 
                    b |= j; 
                } // SDA
                _bus.Value = 0; // SCL = 0
            }

            // The master acknowledges each byte but the last, after which it leaves SDA released
            if (last) _bus.Value = 1;
            _bus.Value = (byte)(last ? 3 : 2); // SCL = 1, the ACK clock
            _bus.Value = 0; // SCL = 0
        }

        /// <summary>
        /// Call I2C.Write to send an I2C stream.
        /// </summary>
        /// <param name="data">Buffer of data to send</param>
        /// <returns>True is success</returns>
        public Boolean Write(byte[] data)
        {
            // On false, _writebyte has already sent a stop and the remaining bytes are not sent; on
            // success the transfer ends with a stop too.
            if (!_start(false)) {
                return false;
            }
            for (Int32 i = 0; i < data.Length; i++) {
                if (!_writebyte(data[i])) {
                    return false;
                }
            }
            _stop();
            return true;
        }

        /// <summary>
        /// Call I2C.WriteRead to send and receive an I2C stream.
        /// </summary>
        /// <param name="write">Buffer of data to send</param>
        /// <param name="read">Buffer to read into</param>
        /// <returns>True if success</returns>
        public Boolean WriteRead(byte[] write, byte[] read)
        {
            if (!_start(false)) {
                return false;
            }
            for (Int32 i = 0; i < write.Length; i++) {
                if (!_writebyte(write[i])) {
                    return false;
                }
            }
            // A repeated start switches to reading without a stop between the write and read
            // phases.
            if (!_start(true)) {
                return false;
            }
            for (Int32 i = 0; i < read.Length; i++) {
                _readbyte(out read[i], i == read.Length - 1);
            }
            _stop();
            return true;
        }

        public void Dispose()
        {
            _bus.Dispose();
        }
    }
}
