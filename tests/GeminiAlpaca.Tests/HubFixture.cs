using ASCOM.DalroTix;
using DalroTix;
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeminiAlpaca.Tests
{
    /// <summary>
    /// Starts the hub stand-in once, on TCP 127.0.0.1:9760 and UDP 127.0.0.1:30303, keeps the XML
    /// profile in a folder of its own, and points hub 0 and the announce query at this machine.
    /// </summary>
    public class HubFixture
    {
        public const string Endpoint = "127.0.0.1:9760";

        public HubFixture()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            new GeminiHub.Hub().Start(9760, 30303);
            MicrochipUdpDiscovery.Address = IPAddress.Loopback;
            SharedResources.GetGeminiConnectionManager(0).SetHubConnectionEndpoint(Endpoint);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }
    }

    [CollectionDefinition("hub")]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }
}
