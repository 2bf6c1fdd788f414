/*
 * Renders the connection page with bUnit, with Blazored toast services registered, and works it as
 * a user would. The first test connects to the hub found by the UDP announce query, sets the LED,
 * homes the focuser and disconnects. The second test points discovery at an address that nothing
 * answers and tries a serial path that does not exist. Settle waits out the page's timer renders
 * between steps.
 */
using ASCOM.DalroTix;
using Blazored.Toast;
using Bunit;
using DalroTix;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using Index = GeminiAlpaca.Pages.Index;

namespace GeminiAlpaca.Tests
{
    /// <summary>The connection page against the hub stand-in.</summary>
    [Collection("hub")]
    public class IndexPageTests : BunitContext
    {
        public IndexPageTests()
        {
            Services.AddBlazoredToast();
        }

        [Fact]
        public void PageFindsConnectsShowsStatusSetsLedHomesAndDisconnects()
        {
            HubController hub = SharedResources.GetGeminiConnectionManager(0).HubController;
            IRenderedComponent<Index> page = Render<Index>();
            // The hub answers the announce query on loopback, so its endpoint appears in the
            // second list.
            Assert.Contains(HubFixture.Endpoint, page.FindAll("select")[1].TextContent);

            page.FindAll("input[type=checkbox]")[1].Change(true);
            Button(page, "Connect").Click();
            // 4.2.0 is the hub's firmware version, which is shown once the connection is up.
            page.WaitForAssertion(() => Assert.Contains("Firmware Version: 4.2.0", page.Markup));
            Settle(page);
            Assert.Equal(HubFixture.Endpoint, SharedResources.GetConnectionString(0));

            page.Find("#LEDBrightness").Change("75");
            page.Find("#set_brightness").Click();
            // Read straight after the click with no wait, so setting the brightness completes
            // within the click.
            Assert.Equal(75, hub.HubConfiguration.LedBrightness);

            Button(page, "Home Focuser").Click();
            Assert.Contains("Focuser Homing", page.Markup);
            // Homing lasts about one second in the hub, and 5 s leaves room to spare.
            page.WaitForAssertion(() => Assert.Contains("Focuser Homed", page.Markup), TimeSpan.FromSeconds(5));
            Settle(page);

            Button(page, "Disconnect").Click();
            page.WaitForAssertion(() => Assert.Contains("gray", page.Find("#circle").GetAttribute("style")));
            Assert.False(hub.IsOpen);
        }

        [Fact]
        public void FailedConnectShowsAnErrorToast()
        {
            IRenderedComponent<BlazoredToasts> toasts = Render<BlazoredToasts>();
            MicrochipUdpDiscovery.Address = IPAddress.Parse("127.0.0.2");
            try
            {
                IRenderedComponent<Index> page = Render<Index>();
                Assert.Contains("None Found", page.FindAll("select")[1].TextContent);

                page.FindAll("input[type=checkbox]")[0].Change(true);
                // A path with no device behind it makes the connect fail.
                page.FindAll("select")[0].Change("/dev/ttyGeminiMissing");
                Button(page, "Connect").Click();
                toasts.WaitForAssertion(() => Assert.Contains("Error connecting", toasts.Markup));
                // The button reads Connect again after the failure.
                page.WaitForAssertion(() => Assert.Equal("Connect", page.Find("button").TextContent));
            }
            finally
            {
                MicrochipUdpDiscovery.Address = IPAddress.Loopback;
            }
        }

        /// <summary>
        /// Waits until the page's 100 ms timer has gone three ticks without a render, so that the
        /// elements found next are current and a click runs at once.
        /// </summary>
        private static void Settle(IRenderedComponent<Index> page)
        {
            int renders;
            do
            {
                // Loops until a 300 ms pause sees no new render.
                renders = page.RenderCount;
                Thread.Sleep(300);
            }
            while (page.RenderCount != renders);
        }

        private static AngleSharp.Dom.IElement Button(IRenderedComponent<Index> page, string text)
        {
            // First throws when no button has exactly this text.
            return page.FindAll("button").First(button => button.TextContent == text);
        }
    }
}
