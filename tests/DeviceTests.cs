using System.Collections.Generic;
using System.Text;
using Xunit;

namespace WeltaNor.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void NewDeviceConnectsAndReconnectsByItselfAfterDisconnect()
        {
            Bed.Device.Dispose();
            var d = new Device(250, true);
            Assert.Same(d, Device.Current);
            Assert.True(d.IsConnected);
            Assert.Equal(Util.ToHex(Encoding.ASCII.GetBytes(Bed.Board.Path), false), d.DeviceId);
            Assert.Equal("Profile #1", d.Name);

            var events = new List<bool>();
            d.OnConnectionChanged += (s, e) => { lock (events) events.Add(e.IsConnected); };
            d.Disconnect();
            Assert.False(d.IsConnected);
            Bed.Until(() => d.IsConnected);
            Assert.False(d.Connect());
            Assert.Equal(new[] { false, true }, events);

            d.Dispose();
            Assert.False(d.IsConnected);
        }
    }
}
