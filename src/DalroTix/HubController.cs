using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace DalroTix
{
    /// <summary>
    /// The link to one hub: TCP when the endpoint is "address:port", else the serial port of that
    /// name. Each request is one line answered by one line, "ERR text" for a refusal; the page's
    /// timer, the Alpaca endpoints and the drivers call from different threads, so requests are
    /// serialised. The protocol is written down at the top of stubs/GeminiHub/Program.cs.
    /// </summary>
    public class HubController
    {
        private readonly object link = new object();
        private IDisposable connection;
        private StreamReader reader;
        private StreamWriter writer;

        public HubController(string endpoint)
        {
            Endpoint = endpoint;
        }

        public string Endpoint { get; set; }

        public bool IsOpen => writer != null;

        public bool IsSerial => !Endpoint.Contains(':');

        public HubConfiguration HubConfiguration
        {
            get
            {
                Dictionary<string, string> values = Query('H');
                return new HubConfiguration(values["FirmwareVersion"], int.Parse(values["LedBrightness"], CultureInfo.InvariantCulture));
            }
        }

        public void Open()
        {
            lock (link)
            {
                Stream stream;
                if (IsSerial)
                {
                    SerialPort port = new SerialPort(Endpoint, 115200) { ReadTimeout = 2000, WriteTimeout = 2000 };
                    port.Open();
                    connection = port;
                    stream = port.BaseStream;
                }
                else
                {
                    int colon = Endpoint.LastIndexOf(':');
                    TcpClient client = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
                    client.Connect(Endpoint.Substring(0, colon), int.Parse(Endpoint.Substring(colon + 1), CultureInfo.InvariantCulture));
                    connection = client;
                    stream = client.GetStream();
                }

                reader = new StreamReader(stream, Encoding.ASCII);
                writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
            }
        }

        public void Close()
        {
            lock (link)
            {
                writer = null;
                reader = null;
                connection?.Dispose();
                connection = null;
            }
        }

        public void SetLedBrightness(int brightness)
        {
            Send("H SET LedBrightness " + brightness.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Every value of one device ('H' hub, 'F' focuser, 'R' rotator), by name.</summary>
        internal Dictionary<string, string> Query(char device)
        {
            return Send(device + " GET").Split(';').Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        internal string Send(string request)
        {
            lock (link)
            {
                if (writer == null)
                {
                    throw new InvalidOperationException("The hub is not connected.");
                }

                writer.WriteLine(request);
                string reply = reader.ReadLine() ?? throw new IOException("The hub closed the link.");
                if (reply.StartsWith("ERR", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(reply.Substring(3).Trim());
                }

                return reply;
            }
        }
    }

    public record HubConfiguration(string FirmwareVersion, int LedBrightness);
}
