/*
 * Drives the Focuser and Rotator driver classes directly, through their Action strings and
 * properties, against the hub server that HubFixture starts. Each test connects its own driver
 * objects and disconnects them before it ends. The constructor points hub 0 back at the TCP
 * endpoint because the serial test switches it to a pseudo-terminal path.
 */
using ASCOM;
using ASCOM.DalroTix;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GeminiAlpaca.Tests
{
    /// <summary>The drivers as Program creates them, against the hub stand-in.</summary>
    [Collection("hub")]
    public class DriverTests
    {
        public DriverTests()
        {
            SharedResources.GetGeminiConnectionManager(0).SetHubConnectionEndpoint(HubFixture.Endpoint);
        }

        [Fact]
        public void FocuserActionsRoundTripThroughTheHub()
        {
            Focuser focuser = new Focuser();
            // An unknown action name is refused even while disconnected, but a known one such as
            // GetLED reports not connected.
            Assert.Throws<ActionNotImplementedException>(() => focuser.Action("Unknown", ""));
            Assert.Throws<NotConnectedException>(() => focuser.Action("GetLED", ""));
            focuser.Connected = true;

            focuser.Action("SetDeviceNickname", "Main");
            Assert.Equal("Main", focuser.Action("GetDeviceNickname", ""));
            focuser.Action("SetTempCoeffValue", "B|-12");
            Assert.Equal("-12", focuser.Action("GetTempCoeffValue", "B"));
            focuser.Action("SetTempCoeffName", "B|Refractor");
            Assert.Equal("Refractor", focuser.Action("GetTempCoeffName", "B"));
            focuser.Action("SetBacklashCompSteps", "25");
            Assert.Equal("25", focuser.Action("GetBacklashCompSteps", ""));
            focuser.Action("SetTempOffset", "-0.5");
            Assert.Equal("-0.5", focuser.Action("GetTempOffset", ""));
            // 12.0 is the hub's fixed probe reading of 12.5 plus the -0.5 offset set above.
            Assert.Equal(12.0, focuser.Temperature, 3);
            focuser.TempComp = true;
            Assert.True(focuser.TempComp);
            focuser.Action("SetLED", "30");
            Assert.Equal("30", focuser.Action("GetLED", ""));
            // A host:port endpoint gives a TCP connection.
            Assert.Equal("TCP", focuser.Action("GetConnectionType", ""));

            // A lower-case b is refused where B was accepted.
            Assert.IsType<DriverException>(Record.Exception(() => focuser.Action("GetTempCoeffValue", "b")));
            // 101 is refused where 30 was accepted.
            Assert.IsType<DriverException>(Record.Exception(() => focuser.Action("SetLED", "101")));
            focuser.Action("ResetToDefaults", "");
            // ResetToDefaults restores the hub's focuser defaults, so the nickname set earlier
            // goes back to Focuser.
            Assert.Equal("Focuser", focuser.Action("GetDeviceNickname", ""));
            focuser.Connected = false;
        }

        [Fact]
        public void RotatorActionsReachTheHub()
        {
            Rotator rotator = new Rotator { Connected = true };
            rotator.Action("SetDeviceNickname", "Camera");
            Assert.Equal("Camera", rotator.Action("GetDeviceNickname", ""));
            rotator.Action("SetBacklashCompEnabled", "true");
            Assert.Equal("True", rotator.Action("GetBacklashCompEnabled", ""));
            rotator.Action("HomeDevice", "");
            // Homing takes about one second in the hub, so GetIsHoming is still true right after
            // the request.
            Assert.Equal("True", rotator.Action("GetIsHoming", ""));
            HubFixture.WaitUntil(() => rotator.Action("GetIsHomed", "") == "True");
            // The hub accepts CENTER only for the focuser.
            Assert.Throws<ActionNotImplementedException>(() => rotator.Action("CenterDevice", ""));
            rotator.Connected = false;
        }

        [Fact]
        public void OnlyTheLastClientToLeaveClosesTheHub()
        {
            Focuser first = new Focuser { Connected = true };
            Rotator second = new Rotator { Connected = true };

            first.Action("ForceHubDisconnect", "");
            // ForceHubDisconnect drops only this client. The rotator keeps its own connection, and
            // the hub stays open until that client leaves too.
            Assert.False(first.Connected);
            Assert.True(second.Connected);
            second.Connected = false;
            Assert.False(SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen);
        }

        [Fact]
        public void FocuserTalksToTheHubOverASerialPort()
        {
            // Named by process ID so that runs on one machine use different links.
            string pty = Path.Combine(Path.GetTempPath(), "ttyGemini" + Environment.ProcessId);
            using Process socat = Process.Start("socat", $"pty,raw,echo=0,link={pty} tcp:{HubFixture.Endpoint}");
            try
            {
                // socat creates the link on its own schedule, so the test waits for it before
                // connecting.
                HubFixture.WaitUntil(() => File.Exists(pty));
                // A device path in place of host:port makes the driver connect over serial, and
                // socat relays that to the same TCP hub.
                SharedResources.GetGeminiConnectionManager(0).SetHubConnectionEndpoint(pty);
                Focuser focuser = new Focuser { Connected = true };
                Assert.Equal("Serial", focuser.Action("GetConnectionType", ""));
                Assert.Equal(pty, focuser.Action("GetCOMPortName", ""));
                Assert.Equal("4.2.0", focuser.Action("GetFirmwareVersion", ""));
                focuser.Connected = false;
            }
            finally
            {
                // Killed in finally so the relay never outlives a failing test.
                socat.Kill();
            }
        }
    }
}
