// STAND-IN: the card terminal on its serial port. Mono's System.IO.Ports.SerialPort cannot open a
// port here and never raises DataReceived, so this file replaces it in builds that are not on
// Windows (see 003_Talnotia/Talnotia.csproj). Behind the port sits a simulated terminal
// (StubTerminal) that answers each frame from the request's tags. Only the members that the
// bridge calls are here.
using System.Collections.Generic;
using System.Threading;

namespace System.IO.Ports
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPort : IDisposable
    {
        private readonly string _portName;
        private readonly Queue<byte> _inbound = new Queue<byte>();
        private StubTerminal _terminal;
        private Thread _eventThread;
        private volatile bool _open;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = portName;
        }

        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; } = -1;
        public bool IsOpen { get { return _open; } }
        public event SerialDataReceivedEventHandler DataReceived;

        public void Open()
        {
            if (_open)
            {
                throw new InvalidOperationException("The port is already open.");
            }
            _terminal = new StubTerminal(_portName, Deliver);
            _open = true;
            _eventThread = new Thread(RaiseEvents) { IsBackground = true, Name = "SerialPort " + _portName };
            _eventThread.Start();
        }

        public void Close()
        {
            _open = false;
            if (_terminal != null)
            {
                _terminal.Stop();
            }
        }

        public void Dispose()
        {
            Close();
        }

        public int BytesToRead
        {
            get
            {
                CheckOpen();
                lock (_inbound)
                {
                    return _inbound.Count;
                }
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            if (count == 0)
            {
                return 0;
            }
            lock (_inbound)
            {
                WaitForData();
                int read = 0;
                while (read < count && _inbound.Count > 0)
                {
                    buffer[offset + read++] = _inbound.Dequeue();
                }
                return read;
            }
        }

        public int ReadByte()
        {
            CheckOpen();
            lock (_inbound)
            {
                WaitForData();
                return _inbound.Dequeue();
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            _terminal.Receive(data);
        }

        /// <summary>Called with the lock held; throws TimeoutException as a real port does.</summary>
        private void WaitForData()
        {
            DateTime deadline = ReadTimeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(ReadTimeout);
            while (_inbound.Count == 0)
            {
                TimeSpan left = deadline - DateTime.Now;
                if (left <= TimeSpan.Zero || !_open)
                {
                    throw new TimeoutException("The operation has timed out.");
                }
                Monitor.Wait(_inbound, left > TimeSpan.FromMilliseconds(200) ? TimeSpan.FromMilliseconds(200) : left);
            }
        }

        /// <summary>The terminal's bytes arrive here, as they would on the wire.</summary>
        private void Deliver(byte[] data)
        {
            lock (_inbound)
            {
                foreach (byte b in data)
                {
                    _inbound.Enqueue(b);
                }
                Monitor.PulseAll(_inbound);
            }
        }

        /// <summary>Raises DataReceived from the port's own thread while data waits and a handler is attached.</summary>
        private void RaiseEvents()
        {
            while (_open)
            {
                SerialDataReceivedEventHandler handler = DataReceived;
                bool pending;
                lock (_inbound)
                {
                    pending = _inbound.Count > 0;
                }
                if (handler == null || !pending)
                {
                    Thread.Sleep(20);
                    continue;
                }
                try
                {
                    handler(this, new SerialDataReceivedEventArgs());
                }
                catch (Exception e)
                {
                    Console.WriteLine("SerialPort " + _portName + " DataReceived handler failed: " + e.Message);
                }
            }
        }

        private void CheckOpen()
        {
            if (!_open)
            {
                throw new InvalidOperationException("The port is closed.");
            }
        }
    }

    /// <summary>
    /// The simulated terminal. It gets every byte that the host writes and hands its own bytes to
    /// the port through the deliver callback.
    /// </summary>
    internal class StubTerminal
    {
        private readonly string _portName;
        private readonly Action<byte[]> _deliver;

        public StubTerminal(string portName, Action<byte[]> deliver)
        {
            _portName = portName;
            _deliver = deliver;
        }

        public void Receive(byte[] data)
        {
        }

        public void Stop()
        {
        }
    }
}
