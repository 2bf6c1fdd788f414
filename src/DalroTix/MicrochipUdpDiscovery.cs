using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalroTix
{
    /// <summary>
    /// The Microchip announce query: sent by UDP to port 30303, answered by each hub on the network
    /// with a text that names it. Replies are collected in the background for two seconds.
    /// </summary>
    public static class MicrochipUdpDiscovery
    {
        private static readonly List<Tuple<IPAddress, string>> detected = new List<Tuple<IPAddress, string>>();

        /// <summary>Where the query is sent: the limited broadcast address unless Program's configuration sets another.</summary>
        public static IPAddress Address { get; set; } = IPAddress.Broadcast;

        /// <summary>Each reply to the last search: the sender's address and the reply's text.</summary>
        public static List<Tuple<IPAddress, string>> DetectedIPs
        {
            get
            {
                lock (detected)
                {
                    return detected.ToList();
                }
            }
        }

        /// <summary>Starts a new search; only replies whose text contains <paramref name="name"/> are kept, all for an empty one.</summary>
        public static void Search(string name)
        {
            lock (detected)
            {
                detected.Clear();
            }

            UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
            byte[] query = Encoding.ASCII.GetBytes("Discovery: Who is out there?");
            client.Send(query, query.Length, new IPEndPoint(Address, 30303));
            Task.Run(async () =>
            {
                using (client)
                using (CancellationTokenSource window = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    try
                    {
                        while (true)
                        {
                            UdpReceiveResult reply = await client.ReceiveAsync(window.Token);
                            string text = Encoding.ASCII.GetString(reply.Buffer);
                            if (text.Contains(name))
                            {
                                lock (detected)
                                {
                                    detected.Add(Tuple.Create(reply.RemoteEndPoint.Address, text));
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            });
        }
    }
}
