// Stand-in for the board's UART, a USB serial port on a real board: a pseudo-terminal whose slave
// end is the port. Its far end loops every byte sent back to the port, as a TX-to-RX wire,
// dropping what does not fit into the port's input, and hands the bytes to observers.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace WeltaNor.Stubs
{
    public sealed class Uart
    {
        private const int O_RDWR = 0x2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, ulong nfds, int timeout);
        [DllImport("libc")] private static extern long read(int fd, byte[] buf, ulong count);
        [DllImport("libc")] private static extern long write(int fd, byte[] buf, ulong count);

        private readonly int _master;
        /// <summary>
        /// Kept open so that closing the port never hangs up the terminal.
        /// </summary>
        private readonly int _slave;

        /// <summary>
        /// The port's device path.
        /// </summary>
        public readonly string PortName;

        /// <summary>
        /// Raised on the loop's own thread with each run of bytes sent on the port.
        /// </summary>
        public event Action<byte[]> OnBytes;

        internal Uart()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new InvalidOperationException("No pseudo-terminal for the board's UART");
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            new Thread(Loop) { IsBackground = true, Name = "Board UART" }.Start();
        }

        private void Loop()
        {
            var buf = new byte[4096];
            var pfd = new PollFd { fd = _master, events = POLLIN };
            for (;;)
            {
                poll(ref pfd, 1, 100);
                long n = read(_master, buf, (ulong)buf.Length);
                if (n <= 0)
                    continue;
                var bytes = new byte[n];
                Array.Copy(buf, bytes, n);
                var h = OnBytes;
                if (h != null)
                    h(bytes);
                // Non-blocking: what the port's full input cannot take is dropped.
                write(_master, bytes, (ulong)n);
            }
        }
    }
}
