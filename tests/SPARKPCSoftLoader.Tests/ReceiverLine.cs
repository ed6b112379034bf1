using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SPARKPCSoftLoader.Tests
{
    /// <summary>
    /// The receiver's end of a serial line, played by the test: a pseudo-terminal whose slave the
    /// code opens as its serial port (with the serial-line preload) while the test reads what the
    /// code sent and writes the replies on the master.
    /// </summary>
    sealed class ReceiverLine : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern int ptsname_r(int fd, StringBuilder name, IntPtr length);
        [DllImport("libc")] static extern int read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        readonly int master;
        public readonly SerialPort Port;

        public ReceiverLine(bool open = true)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            grantpt(master);
            unlockpt(master);
            // ptsname_r, as test classes make their lines at the same time and ptsname's one
            // buffer would hand a class the slave of another's line.
            StringBuilder slave = new StringBuilder(64);
            ptsname_r(master, slave, (IntPtr)slave.Capacity);
            Port = new SerialPort(slave.ToString(), 115200);
            Port.NewLine = "\r\n";
            if (open)
                Port.Open();
        }

        /// <summary>
        /// Waits up to 3 s for the code to send something, and returns all it sent.
        /// </summary>
        public byte[] Read()
        {
            MemoryStream received = new MemoryStream();
            byte[] buffer = new byte[4096];
            bool arrived = false;
            for (int wait = 0; wait < 150; wait++)
            {
                Thread.Sleep(20);
                int count;
                while ((count = read(master, buffer, (IntPtr)buffer.Length)) > 0)
                    received.Write(buffer, 0, count);
                // One more pass once something has come, for the rest of the same write.
                if (arrived)
                    break;
                arrived = received.Length > 0;
            }
            return received.ToArray();
        }

        public string ReadText()
        {
            return Encoding.ASCII.GetString(Read());
        }

        public void Write(byte[] bytes)
        {
            write(master, bytes, (IntPtr)bytes.Length);
        }

        public void Dispose()
        {
            Port.Close();
            close(master);
        }
    }
}
