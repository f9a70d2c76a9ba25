/*
 * Unit tests for the Util helpers: the CRC over bytes and 16-bit words, hex and binary text
 * conversion, a sliding average, and the WinReg byte store reached through the static Current.
 */
using System.Text;
using Xunit;

namespace WeltaNor.Tests
{
    public class UtilTests
    {
        [Fact]
        public void CrcHexAndBinaryForms()
        {
            Assert.Equal(0x31c3, new Util.CRC(Encoding.ASCII.GetBytes("123456789")).UInt16Value);
            var crc = new Util.CRC();
            crc.Consume((ushort)0x1234);
            // Consuming a ushort must equal feeding its two bytes high byte first, and Count
            // tallies bytes, not calls.
            Assert.Equal(new Util.CRC(new byte[] { 0x12, 0x34 }).Value, crc.Value);
            Assert.Equal(2u, crc.Count);

            Assert.Equal("ab 01 ff", Util.ToHex(new byte[] { 0xab, 0x01, 0xff }, true));
            Assert.Equal("0a", Util.ToHex(0x0a));
            Assert.Equal(new byte[] { 0xab, 0x01 }, Util.FromHex("AB 01"));
            Assert.Equal("10100101 00000001", Util.ToBin(new byte[] { 0xa5, 0x01 }, true));
            Assert.Equal("", Util.ToBin(new byte[0], false));
        }

        [Fact]
        public void SlidingAverageWindowIsAPowerOfTwo()
        {
            var avg = new Util.SlidingAverage(5);
            Assert.Equal(0d, avg.Value);
            avg.Add(2);
            avg.Add(4);
            // Before the window fills, the mean covers only the values added: (2 + 4) / 2 = 3.
            Assert.Equal(3d, avg.Value);
            avg.Add(6);
            avg.Add(8);
            avg.Add(10);
            // Window 5 behaves as 4: only 4, 6, 8 and 10 remain, so 28 / 4 = 7.
            Assert.Equal(7d, avg.Value);
            avg.Reset();
            Assert.Equal(0, avg.Count);
        }

        [Fact]
        public void WinRegKeepsBinaryValues()
        {
            Util.WinReg.Current["test"] = new byte[] { 1, 2, 3 };
            Assert.Equal(new byte[] { 1, 2, 3 }, Util.WinReg.Current["test"]);
            // A key never written reads back as null rather than throwing.
            Assert.Null(Util.WinReg.Current["missing"]);
        }
    }
}
