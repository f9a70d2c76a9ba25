/*
 * Covers smaller toolkit parts: media key actions, checked through two functions imported from
 * User32.dll after each key is sent; the WebServer's mapping of URL paths to values of a bound
 * enum; and HiResStopwatch's microsecond count. Get talks raw HTTP/1.1 over a TcpClient and
 * returns the numeric status from the reply's first line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WeltaNor.Toolkit;
using Xunit;

namespace WeltaNor.Tests
{
    public class ToolkitTests
    {
        [DllImport("User32.dll")]
        static extern int LastVirtualKey();

        [DllImport("User32.dll")]
        static extern int LastKeyFlags();

        [Fact]
        public void MediaKeysSendTheirVirtualKeys()
        {
            // Pairs each MediaKeys action with the virtual key code it must send; every key is
            // also expected to leave the flags value 2.
            var keys = new Dictionary<Action, int>
            {
                { MediaKeys.LauchWebHome, 0xac }, { MediaKeys.LauchWebSearch, 0xaa }, { MediaKeys.LaunchMail, 0xb4 },
                { MediaKeys.LaunchMediaPlayer, 0xb5 }, { MediaKeys.TogglePlayPause, 0xb3 }, { MediaKeys.Stop, 0xb2 },
                { MediaKeys.SkipNext, 0xb0 }, { MediaKeys.SkipPrev, 0xb1 }, { MediaKeys.VolumeUp, 0xaf },
                { MediaKeys.VolumeDown, 0xae }, { MediaKeys.ToggleMute, 0xad },
            };
            foreach (var k in keys)
            {
                k.Key();
                Assert.Equal(k.Value, LastVirtualKey());
                Assert.Equal(2, LastKeyFlags());
            }
        }

        public enum Lights { Off, On }

        /// <summary>
        /// Sends a GET on a connection of its own and returns the status code of the reply.
        /// </summary>
        static int Get(int port, string path)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            {
                client.ReceiveTimeout = 10000;
                var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
                stream.Write(request, 0, request.Length);
                var status = new StreamReader(stream, Encoding.ASCII).ReadLine();
                // A status line such as "HTTP/1.1 200 OK" split on spaces gives "200" at index 1.
                return int.Parse(status.Split(' ')[1]);
            }
        }

        [Fact]
        public void WebServerDispatchesEnumCommands()
        {
            // Binding to port 0 gets a free port from the system; the listener is stopped again so
            // the WebServer can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = string.Format("http://127.0.0.1:{0}/tinyweb/", port);
            var server = new WebServer(false, url);
            var raw = new List<string>();
            var commands = new List<object>();
            server.OnRawHttpRequest += (s, e) => { lock (raw) raw.Add(e.Context.Request.Url.AbsolutePath); };
            var handler = server.BindCommandEnum(typeof(Lights));
            handler.OnCommand += (s, e) =>
            {
                lock (commands) commands.Add(e.Enumvalue);
                // Answering Off with Error makes the server reply 500 for it.
                if (e.Enumvalue.Equals(Lights.Off)) e.Result = WebServer.CommandHandler.Result.Error;
            };
            // Binding the same enum twice, or binding a type that is not an enum, throws
            // PPException.
            Assert.Throws<PPException>(() => server.BindCommandEnum(typeof(Lights)));
            Assert.Throws<PPException>(() => server.BindCommandEnum(typeof(string)));
            Assert.True(server.Start());
            try
            {
                // "lights/on" reaches the handler as On despite its case; Off is answered 500
                // through Result.Error; Blue is no member and gets 500 without reaching the
                // handler; "other" gets 200 without a command.
                Assert.Equal(200, Get(port, "/tinyweb/lights/on"));
                Assert.Equal(500, Get(port, "/tinyweb/Lights/Off"));
                Assert.Equal(500, Get(port, "/tinyweb/Lights/Blue"));
                Assert.Equal(200, Get(port, "/tinyweb/other"));
            }
            finally { server.Stop(); }
            // Only On and Off reach the command handler, while the raw handler sees all four paths
            // in order.
            Assert.Equal(new object[] { Lights.On, Lights.Off }, commands);
            Assert.Equal(new[] { "/tinyweb/lights/on", "/tinyweb/Lights/Off", "/tinyweb/Lights/Blue", "/tinyweb/other" }, raw);
        }

        [Fact]
        public void HiResStopwatchCountsMicroseconds()
        {
            var watch = new HiResStopwatch();
            watch.Start();
            Thread.Sleep(50);
            watch.Stop();
            // A 50 ms sleep must count at least 50000 µs and, as an upper bound, less than a
            // second.
            Assert.InRange(watch.ElapsedMicroSeconds, 50000, 1000000);
            // The millisecond count must equal the microsecond count divided by 1000 with integer
            // division.
            Assert.Equal(watch.ElapsedMilliseconds, watch.ElapsedMicroSeconds / 1000);
        }
    }
}
