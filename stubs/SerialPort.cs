// Stand-in for System.IO.Ports.SerialPort, compiled into the program only off Windows (see
// ElectronicFundTransfer.csproj). Mono's own SerialPort never raises DataReceived on Linux and
// cannot open a pseudo-terminal, so this one opens PortName as a file (the pseudo-terminal's path,
// such as the one stubs/edc_terminal.py links), and a background thread buffers what arrives and
// raises DataReceived. Only the members that ElectronicFundTransferForm uses are here; the line
// settings are kept but not applied, as a pseudo-terminal in raw mode has no line.
using System.Runtime.InteropServices;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort
    {
        private FileStream _stream;
        private MemoryStream _received = new MemoryStream();
        private int _readPos;

        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public string PortName { get; set; }

        public event SerialDataReceivedEventHandler DataReceived;

        [DllImport("libc")]
        private static extern int tcflush(int fd, int queue);
        private const int TCIFLUSH = 0;

        public bool IsOpen
        {
            get { return _stream != null; }
        }

        /// <summary>
        /// Throws, as the real port does, when the port can't be opened. Like a port's driver, it
        /// starts with nothing received: what came down the line while no one had it open is dropped.
        /// </summary>
        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("The port is already open.");
            _stream = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            tcflush((int)_stream.SafeFileHandle.DangerousGetHandle(), TCIFLUSH);
            Thread reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Start(_stream);
        }

        /// <summary>
        /// Raises DataReceived on the reader thread after each read, so a handler finds at least
        /// the bytes that raised it. What is read after Close is dropped, as a closed port raises
        /// nothing.
        /// </summary>
        private void ReadLoop(object stream)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = ((FileStream)stream).Read(buffer, 0, buffer.Length)) > 0 && _stream == stream)
                {
                    lock (_received)
                        _received.Write(buffer, 0, n);
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null)
                        handler(this, null);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public int BytesToRead
        {
            get
            {
                lock (_received)
                    return (int)_received.Length - _readPos;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                count = Math.Min(count, (int)_received.Length - _readPos);
                Array.Copy(_received.GetBuffer(), _readPos, buffer, offset, count);
                _readPos += count;
                return count;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");
            _stream.Write(buffer, offset, count);
            _stream.Flush();
        }

        public void Close()
        {
            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }
        }
    }
}
