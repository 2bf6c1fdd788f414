/*
 * Starts the program's web app on a free loopback port for each test, talks to its Alpaca focuser
 * and rotator endpoints over HTTP, and checks values and error numbers against the hub server that
 * HubFixture runs. Get and Put fail the test on any non-zero ErrorNumber. The error cases call
 * Reply directly so they can read ErrorNumber and ClientTransactionID. The app is disposed after
 * each test, so one test's app leaves no connection state for the next.
 */
using Microsoft.AspNetCore.Builder;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace GeminiAlpaca.Tests
{
    /// <summary>The Alpaca endpoints as Program serves them, against the hub stand-in.</summary>
    [Collection("hub")]
    public class AlpacaApiTests : IAsyncLifetime
    {
        private const string Focuser = "/api/v1/focuser/0/";
        private const string Rotator = "/api/v1/rotator/0/";
        private WebApplication app;
        private HttpClient client;

        public async Task InitializeAsync()
        {
            // Set again for every test because another test in the collection can leave hub 0
            // pointed at a serial device path.
            ASCOM.DalroTix.SharedResources.GetGeminiConnectionManager(0).SetHubConnectionEndpoint(HubFixture.Endpoint);
            // Port 0 lets the system choose a free port, so the test never clashes with a port
            // already in use.
            app = Program.CreateApp(new[] { "--urls", "http://127.0.0.1:0", "--DiscoveryAddress", "127.0.0.1" });
            await app.StartAsync();
            // Read after StartAsync, when the address carries the port that was actually bound.
            client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        }

        public async Task DisposeAsync()
        {
            await app.DisposeAsync();
        }

        [Fact]
        public void FocuserConnectsMovesAndHalts()
        {
            Assert.Equal("Gemini Focuser", Get(Focuser + "name").GetString());
            Put(Focuser + "connected", "Connected=true");
            Put(Focuser + "move", "Position=1500");
            // The hub moves the focuser 2000 steps a second, so a 1500-step move lasts about 0.75
            // s and the first read still sees it moving.
            Assert.True(Get(Focuser + "ismoving").GetBoolean());
            HubFixture.WaitUntil(() => !Get(Focuser + "ismoving").GetBoolean());
            Assert.Equal(1500, Get(Focuser + "position").GetInt32());

            Put(Focuser + "move", "Position=40000");
            Put(Focuser + "halt", "ClientTransactionID=2");
            // Going from 1500 to 40000 at 2000 steps a second takes about 19 s, so the halt lands
            // mid-move. The hub sets the target to the current position, so the focuser reads as
            // stopped at once, somewhere between the two.
            Assert.False(Get(Focuser + "ismoving").GetBoolean());
            Assert.InRange(Get(Focuser + "position").GetInt32(), 1500, 39999);

            JsonElement unknown = Reply(client.PutAsync(Focuser + "action", Form("Action=Unknown&ClientTransactionID=9")));
            // 0x40C is the ASCOM action-not-implemented code, and the reply echoes back the
            // transaction ID 9 that was sent.
            Assert.Equal(0x40C, unknown.GetProperty("ErrorNumber").GetInt32());
            Assert.Equal(9, unknown.GetProperty("ClientTransactionID").GetInt32());
            Assert.Equal(0x400, Reply(client.PutAsync(Focuser + "commandblind", Form("Command=X"))).GetProperty("ErrorNumber").GetInt32());
            Put(Focuser + "connected", "Connected=false");
            // After disconnecting, reading the position gives the not-connected code 0x407.
            Assert.Equal(0x407, Reply(client.GetAsync(Focuser + "position")).GetProperty("ErrorNumber").GetInt32());
        }

        [Fact]
        public void RotatorSyncsMovesAndKeepsItsOffset()
        {
            Assert.Equal("Gemini Rotator", Get(Rotator + "name").GetString());
            // commandstring gives 0x400, not implemented, even before connecting.
            Assert.Equal(0x400, Reply(client.PutAsync(Rotator + "commandstring", Form("Command=X"))).GetProperty("ErrorNumber").GetInt32());
            Put(Rotator + "connected", "Connected=true");
            Put(Rotator + "sync", "Position=100");
            // Sync sets the reported position to 100 without turning the rotator.
            Assert.Equal(100, Get(Rotator + "position").GetDouble(), 2);
            Put(Rotator + "moveabsolute", "Position=130.5");
            HubFixture.WaitUntil(() => !Get(Rotator + "ismoving").GetBoolean());
            Assert.Equal(130.5, Get(Rotator + "position").GetDouble(), 2);
            // The hub turns the rotator 90 degrees a second, so a 30.5 degree move ends well
            // inside the 10 s wait.
            Assert.Equal(130.5, Get(Rotator + "targetposition").GetDouble(), 2);

            // A restarted program starts with no offset and reads it back from the profile.
            ASCOM.DalroTix.SharedResources.GetGemini(0).RotatorControllerInstance.SkyPAOffset = 0;
            // A fresh driver object that still reads 130.5 shows the offset came from the saved
            // profile rather than from the zeroed field.
            Assert.Equal(130.5, new ASCOM.DalroTix.Rotator().Position, 2);

            // Mechanical 30.5 moved by -30.8 wraps to 359.7, which is 99.7 in the sky.
            Put(Rotator + "move", "Position=-30.8");
            Assert.Equal(99.7, Get(Rotator + "targetposition").GetDouble(), 2);
            // Stops the wrap-around move begun above before it completes.
            Put(Rotator + "halt", "ClientTransactionID=3");

            Put(Rotator + "reverse", "Reverse=true");
            Assert.True(Get(Rotator + "reverse").GetBoolean());
            Put(Rotator + "reverse", "Reverse=false");
            Put(Rotator + "connected", "Connected=false");
            // The served OpenAPI document lists the rotator routes with the device number as a
            // route parameter.
            Assert.Contains("/api/v1/rotator/{DeviceNumber}/moveabsolute", client.GetStringAsync("/swagger/v1/swagger.json").Result);
        }

        private JsonElement Get(string path)
        {
            // Returns only Value, and a non-zero ErrorNumber fails the test.
            JsonElement reply = Reply(client.GetAsync(path));
            Assert.Equal(0, reply.GetProperty("ErrorNumber").GetInt32());
            return reply.GetProperty("Value");
        }

        private void Put(string path, string fields)
        {
            JsonElement reply = Reply(client.PutAsync(path, Form(fields)));
            // The device's ErrorMessage becomes the assertion message when the call fails.
            Assert.True(reply.GetProperty("ErrorNumber").GetInt32() == 0, reply.GetProperty("ErrorMessage").GetString());
        }

        private static StringContent Form(string fields)
        {
            // Fields are sent exactly as given, so callers must write them already form-encoded.
            return new StringContent(fields, Encoding.ASCII, "application/x-www-form-urlencoded");
        }

        private static JsonElement Reply(Task<HttpResponseMessage> request)
        {
            // Blocks on the task. Device errors arrive with HTTP success and are reported in the
            // JSON body, so EnsureSuccessStatusCode only catches transport or routing failures.
            HttpResponseMessage response = request.Result;
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
        }
    }
}
