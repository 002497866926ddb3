using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace NorriLin.DeviceManagement.Communication
{
    /// <summary>
    /// Sends messages to a device on a serial port and reads its replies, one line per terminator.
    /// </summary>
    public class SerialTransactor
    {
        private readonly SerialPort port;

        /// <summary>
        /// Raised for each message sent ("&lt;tx&gt; ...") and each line received ("&lt;rx&gt; ..."), with
        /// the port and the direction as properties.
        /// </summary>
        public event Action<string, Dictionary<string, string>> TransactionMonitor;

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Opens the port; a port that can't be opened throws.
        /// </summary>
        public SerialTransactor(string portName, int baudRate, int timeout, int dataBits, Parity parity, StopBits stopBits, Handshake handshake, string terminator)
        {
            port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                Handshake = handshake,
                NewLine = terminator,
                ReadTimeout = timeout
            };
            port.Open();
        }

        /// <summary>
        /// How long, in ms, to wait for each reply line.
        /// </summary>
        public int Timeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        /// <summary>
        /// Returns the first reply line; throws a TimeoutException when none comes within Timeout.
        /// </summary>
        public string Transact(string message)
        {
            Send(message);
            return Receive();
        }

        /// <summary>
        /// Returns every reply line until none comes within Timeout; no reply gives an empty list.
        /// </summary>
        public List<string> TransactTable(string message)
        {
            Send(message);
            var lines = new List<string>();

            try
            {
                while (true)
                {
                    lines.Add(Receive());
                }
            } catch (TimeoutException)
            {
                return lines;
            }
        }

        private void Send(string message)
        {
            port.DiscardInBuffer();
            port.Write(message + port.NewLine);
            Report("tx", message);
        }

        private string Receive()
        {
            string line = port.ReadLine();
            Report("rx", line);
            return line;
        }

        private void Report(string direction, string message)
        {
            TransactionMonitor?.Invoke($"<{direction}> {message}", new Dictionary<string, string> { { "Port", port.PortName }, { "Direction", direction } });
        }
    }
}
