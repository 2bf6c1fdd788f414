/*
 * Renders the driver's home page by hand in BuildRenderTree and lets the user choose a serial port
 * or a network endpoint, connect or disconnect the hub of device 0, set the LED brightness and
 * home the focuser and rotator. Refresh fills the port and address lists from
 * SerialPort.GetPortNames, from DNS lookups of the names GEMINI and OPTECWIFI and from UDP
 * discovery, then preselects the saved connection string. Connect starts a 100 ms timer whose
 * OnPageRefresh handler compares the live focuser and rotator state with cached fields and queues
 * a re-render through InvokeAsync only when something differs. Disconnect and Dispose stop that
 * timer again. Brightness edits are buffered in _pendingBrightness and reach the hub only when Set
 * is pressed.
 */
using ASCOM.DalroTix;
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DalroTix;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Linq;

namespace GeminiAlpaca.Pages
{
    /// <summary>
    /// Served at the site root; implementing IDisposable lets the framework call Dispose, which
    /// detaches the timer handler when the page goes away.
    /// </summary>
    [Route("/")]
    public class Index : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplied by dependency injection before initialization; DisplayError shows every error
        /// as a toast through it.
        /// </summary>
        [Inject] private IToastService toastService { get; set; }

        /// <summary>
        /// One flag holds the connection mode: true means the serial port list, false the network
        /// list. Both Ethernet and Serial read and write it, and CreateCandidateConnectionString
        /// uses it to pick the selection to connect with.
        /// </summary>
        private bool _serial = true;

        /// <summary>
        /// Selected "address:port" string for network mode, bound two-way to the IP select element
        /// and set by Refresh.
        /// </summary>
        private string SelectedEthernet = "";
        private string SelectedComPorts = "";

        /// <summary>
        /// Both lists are cleared and rebuilt by Refresh. IPStrings holds "address:port" strings,
        /// or the single entry "None Found" when discovery returns nothing.
        /// </summary>
        private List<string> ComPorts = new List<string>();
        private List<string> IPStrings = new List<string>();
        /// <summary>
        /// Fires every 100 ms and repeats until stopped. Its Elapsed handler runs off the render
        /// context, so OnPageRefresh must marshal rendering through InvokeAsync. Connect starts it;
        /// Disconnect and Dispose stop it.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(100);

        /// <summary>
        /// Cached copies of the controller state as of the last render. The homing flags start
        /// true, so the first connected tick with nothing homing sees a difference and renders.
        /// </summary>
        private bool _IsHomingF = true;
        private bool _IsHomingR = true;
        private bool _IsHomedF;
        private bool _IsHomedR;

        /// <summary>
        /// Shows the "Searching for devices..." line whenever a render happens while it is true.
        /// Refresh sets it and clears it at the end.
        /// </summary>
        private bool _searching = false;

        /// <summary>
        /// True while the hub is open. It disables the mode checkboxes, the selects and Refresh, so
        /// the endpoint cannot change under a live connection.
        /// </summary>
        private bool DisableConnection => SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen;

        /// <summary>
        /// Ethernet is the inverse view of _serial. Ticking either checkbox therefore sets the
        /// other one to the opposite value on the next render.
        /// </summary>
        private bool Ethernet { get => !_serial; set => _serial = !value; }
        private bool Serial { get => _serial; set => _serial = value; }

        /// <summary>
        /// Builds the markup without a .razor template. The sequence numbers are fixed literals,
        /// and the renderer diffs by them, so each call site keeps its own number even inside loops
        /// and conditionals.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Gemini Alpaca Driver")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.AddMarkupContent(4, "<h1>Gemini Alpaca Driver</h1>\r\n<br>\r\n");
            builder.AddMarkupContent(5, "<a href=\"/swagger\" target=\"_blank\" style=\" border:3px solid  #003997; border-radius: 5px; padding: 3px; margin-bottom: 15px\">View Alpaca Swagger docs and interactive queries</a>\r\n<br>\r\n<br>\r\n");

            builder.OpenElement(6, "fieldset");
            builder.AddMarkupContent(7, "<legend>Connection</legend>\r\n    ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "grid-container-two");
            if (_searching)
            {
                builder.AddMarkupContent(10, "<p>Searching for devices...</p>");
            }

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "grid-item-left");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "id", "circle");
            builder.AddAttribute(15, "style", "background-color:" + ConnectionColor + ";  vertical-align:middle;");
            // The status dot and the button below both call ConnectOrDisconnect, so either one
            // toggles the connection.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(17, "class", "dot");
            builder.AddAttribute(18, "disabled", DuringConnect);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n            ");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectOrDisconnect));
            builder.AddAttribute(22, "style", "min-width:9ch; vertical-align:middle;");
            builder.AddAttribute(23, "class", "button-100");
            builder.AddAttribute(24, "disabled", DuringConnect);
            builder.AddContent(25, ConnectText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "grid-item-left");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "grid-container-one");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "grid-item-left");
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "type", "checkbox");
            builder.AddAttribute(35, "disabled", DisableConnection);
            // The binder writes the checkbox value back through Serial. SetUpdatesAttributeName
            // tells the renderer that the onchange event updates "checked", so the diff keeps the
            // element in step.
            builder.AddAttribute(36, "checked", BindConverter.FormatValue(Serial));
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Serial = value, Serial));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                    ");
            builder.AddMarkupContent(39, "<label for=\"serial\">Serial Port:</label>\r\n                    ");
            builder.OpenElement(40, "select");
            builder.AddAttribute(41, "width", "200px");
            builder.AddAttribute(42, "disabled", DisableConnection);
            builder.AddAttribute(43, "value", BindConverter.FormatValue(SelectedComPorts));
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => SelectedComPorts = value, SelectedComPorts));
            builder.SetUpdatesAttributeName("value");
            foreach (string port in ComPorts)
            {
                // Ports whose name contains "ttyAMA0" never become options. Refresh skips the same
                // name when it picks a default port, so the preselected value is one the user can
                // see.
                if (!port.Contains("ttyAMA0"))
                {
                    builder.OpenElement(45, "option");
                    builder.AddAttribute(46, "value", port);
                    builder.AddContent(47, port);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n\r\n                ");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "grid-item-left");
            builder.AddAttribute(51, "disabled", DisableConnection);
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "type", "checkbox");
            builder.AddAttribute(54, "disabled", DisableConnection);
            builder.AddAttribute(55, "checked", BindConverter.FormatValue(Ethernet));
            builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Ethernet = value, Ethernet));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                    ");
            builder.AddMarkupContent(58, "<label for=\"ethernet\">IP Address:</label>\r\n                    ");
            builder.OpenElement(59, "select");
            builder.AddAttribute(60, "width", "200px");
            builder.AddAttribute(61, "disabled", DisableConnection);
            builder.AddAttribute(62, "value", BindConverter.FormatValue(SelectedEthernet));
            builder.AddAttribute(63, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => SelectedEthernet = value, SelectedEthernet));
            builder.SetUpdatesAttributeName("value");
            // The "None Found" placeholder is rendered as a normal option, and Refresh also makes
            // it the selected value when no device was discovered.
            foreach (string address in IPStrings)
            {
                builder.OpenElement(64, "option");
                builder.AddAttribute(65, "value", address);
                builder.AddContent(66, address);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n\r\n                ");

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "grid-item-left");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "id", "refresh");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshChanged));
            builder.AddAttribute(74, "class", "button-100");
            builder.AddAttribute(75, "disabled", DisableConnection);
            builder.AddContent(76, "Refresh");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(77, "\r\n\r\n\r\n");

            builder.OpenElement(78, "fieldset");
            builder.AddMarkupContent(79, "<legend>Status</legend>\r\n    ");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "grid-container-two");
            // The status section exists only while the hub is open, so none of the controller
            // reads below run while disconnected.
            if (SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen)
            {
                builder.OpenElement(82, "p");
                builder.AddContent(83, "Firmware Version: ");
                // The null-conditional prints nothing when HubConfiguration is null instead of
                // throwing during render.
                builder.AddContent(84, SharedResources.GetGeminiConnectionManager(0).HubController.HubConfiguration?.FirmwareVersion);
                builder.CloseElement();
                builder.AddMarkupContent(85, "\r\n            <br>");
                builder.AddMarkupContent(86, "<label for=\"LEDBrightness\" class=\"form-label\">LED Brightness</label>\r\n            <br>\r\n            ");

                // Value reads LEDBrightness, which comes from the hub configuration, while
                // ValueChanged only stores the edit in _pendingBrightness. A typed value is held
                // there until Set sends it. Min and Max are passed through to the input; this
                // class does not check the range before SetBrightness sends the value.
                builder.OpenComponent<InputNumber<int>>(87);
                builder.AddComponentParameter(88, "id", "LEDBrightness");
                builder.AddComponentParameter(89, "Min", "0");
                builder.AddComponentParameter(90, "Max", "100");
                builder.AddComponentParameter(91, "Value", LEDBrightness);
                builder.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => LEDBrightness = value));
                builder.AddComponentParameter(93, "ValueExpression", (Expression<Func<int>>)(() => LEDBrightness));
                builder.CloseComponent();
                builder.AddMarkupContent(94, "\r\n            <br>\r\n            ");

                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "id", "set_brightness");
                builder.AddAttribute(97, "type", "button");
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetBrightness));
                builder.AddAttribute(99, "class", "button-100");
                builder.AddContent(100, "Set");
                builder.CloseElement();
                builder.AddMarkupContent(101, "\r\n            <br>");

                builder.OpenElement(102, "p");
                // While homing, the position is replaced by "Focuser Homing". Otherwise the step
                // count is shown. OnPageRefresh re-renders when either value changes.
                builder.AddContent(103, SharedResources.GetGemini(0).FocusControllerInstance.Homing
                    ? "Focuser Homing"
                    : $"Focuser Position (Steps): {SharedResources.GetGemini(0).FocusControllerInstance.PositionInSteps}");
                builder.CloseElement();
                builder.AddMarkupContent(104, "\r\n            <br>\r\n            ");
                builder.OpenElement(105, "p");
                builder.AddContent(106, SharedResources.GetGemini(0).FocusControllerInstance.Homed ? "Focuser Homed" : "Focuser Not Homed");
                builder.CloseElement();
                builder.AddMarkupContent(107, "\r\n            <br>\r\n            ");
                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "id", "hf");
                builder.AddAttribute(110, "type", "button");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HomeFocuser));
                builder.AddAttribute(112, "class", "button-100");
                builder.AddContent(113, "Home Focuser");
                builder.CloseElement();
                builder.AddMarkupContent(114, "<br>");

                builder.OpenElement(115, "p");
                // Shows the rotator's Position as the PA figure unless it is homing.
                // OnPageRefresh's comparison with _RotatorPA triggers the update.
                builder.AddContent(116, SharedResources.GetGemini(0).RotatorControllerInstance.Homing
                    ? "Rotator Homing"
                    : $"Rotator PA: {SharedResources.GetGemini(0).RotatorControllerInstance.Position}");
                builder.CloseElement();
                builder.AddMarkupContent(117, "\r\n            <br>\r\n            ");
                builder.OpenElement(118, "p");
                builder.AddContent(119, SharedResources.GetGemini(0).RotatorControllerInstance.Homed ? "Rotator Homed" : "Rotator Not Homed");
                builder.CloseElement();
                builder.AddMarkupContent(120, "\r\n            <br>\r\n            ");
                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "id", "hf");
                builder.AddAttribute(123, "type", "button");
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HomeRotator));
                builder.AddAttribute(125, "class", "button-100");
                builder.AddContent(126, "Home Rotator");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Attaches the timer handler but does not start the timer. The first Refresh is queued on
        /// the render context and not awaited, and any exception it throws is discarded so page
        /// initialization cannot fail.
        /// </summary>
        protected override Task OnInitializedAsync()
        {
            timer.Elapsed += OnPageRefresh;
            InvokeAsync(() => { try { Refresh(); } catch { } });
            return Task.CompletedTask;
        }

        /// <summary>
        /// DuringConnect is raised first so the buttons disable and the label reads "Connecting".
        /// The finally block always clears it, even when Connect or Disconnect throws.
        /// </summary>
        public async Task ConnectOrDisconnect()
        {   
            try
            {
                DuringConnect = true;
                // Lets the page render that state before the connect blocks its context.
                await Task.Yield();

                if (SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen)
                {
                    Disconnect();
                }
                else
                {
                    Connect();
                }
            }
            catch (Exception ex)
            {
                // Error toasts from this handler include the stack trace after the message.
                DisplayError(ex.Message + ex.StackTrace);
            }
            finally
            {
                DuringConnect = false;
            }
        }

        /// <summary>
        /// Unsubscribing before stopping means a tick that is already queued finds no handler to
        /// run.
        /// </summary>
        public void Dispose()
        {
            timer.Elapsed -= OnPageRefresh;
            timer.Stop();
        }

        /// <summary>
        /// Only starts homing. The "Focuser Homing" and "Homed" text appears when the timer's
        /// polling sees the state change.
        /// </summary>
        public void HomeFocuser()
        {
            try
            {
                SharedResources.GetGemini(0).FocusControllerInstance.Home();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same pattern as HomeFocuser, for the rotator. Exceptions from Home surface as an error
        /// toast.
        /// </summary>
        public void HomeRotator()
        {
            try
            {
                SharedResources.GetGemini(0).RotatorControllerInstance.Home();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Besides disabling the dot and the button, it lets ConnectText show "Connecting" while
        /// the hub is not yet open.
        /// </summary>
        private bool DuringConnect { get; set; }

        /// <summary>
        /// Returns the selection for the current mode: a port name in serial mode, or an
        /// "address:port" string in network mode. Connect passes it unchanged to
        /// SetHubConnectionEndpoint and saves it.
        /// </summary>
        internal string CreateCandidateConnectionString()
        {
            try
            {
                if (_serial)
                {
                    return SelectedComPorts;
                }
                else
                {
                    return SelectedEthernet;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// The getter returns the hub's stored LedBrightness while connected and 0 otherwise. The
        /// setter never talks to the hub; it only buffers the value for SetBrightness.
        /// </summary>
        private int LEDBrightness
        {
            get
            {
                if (DisableConnection)
                {
                    return SharedResources.GetGeminiConnectionManager(0).HubController.HubConfiguration.LedBrightness;
                }
                return 0;
            }
            set
            {
                _pendingBrightness = value;
            }
        }

        /// <summary>
        /// The endpoint is set before Open so the hub opens on the chosen port or address. If Open
        /// throws, the catch skips saving the string and starting the timer, and the page stays
        /// disconnected.
        /// </summary>
        private void Connect()
        {            
            try
            {
                string setString = CreateCandidateConnectionString();
                SharedResources.GetGeminiConnectionManager(0).SetHubConnectionEndpoint(setString);

                if (!SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen)
                {
                    SharedResources.GetGeminiConnectionManager(0).HubController.Open();
                }

                // Saved only after a successful open. Refresh reads it back through
                // GetConnectionString(0) to preselect this entry and restore the mode.
                SharedResources.SetConnectionString(0, setString);

                StateHasChanged();

                timer.Start();
                // Seeds the buffer with the hub's current brightness, so pressing Set without
                // editing resends the existing value instead of 0.
                _pendingBrightness = SharedResources.GetGeminiConnectionManager(0).HubController.HubConfiguration.LedBrightness;
            }
            catch (Exception ex)
            {
                DisplayError("Error connecting. Message is: " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Closes the hub, re-renders so the inputs enable again, and stops the polling timer.
        /// Unlike the other handlers, its error toast shows only the message.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                SharedResources.GetGeminiConnectionManager(0).HubController.Close();
                StateHasChanged();

                timer.Stop();
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
        }

        /// <summary>
        /// Open shows "Disconnect". Not open while DuringConnect is true shows "Connecting".
        /// Anything else shows "Connect".
        /// </summary>
        public string ConnectText => SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen ? "Disconnect" : DuringConnect ? "Connecting" : "Connect";
        public string ConnectionColor => SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen ? "red" : "gray";

        /// <summary>
        /// Last rendered focuser step count and rotator position. Together with the homing and
        /// homed flags they form the snapshot that OnPageRefresh compares against.
        /// </summary>
        private int _FocuserPos;
        private float _RotatorPA;
        private int _pendingBrightness;

        /// <summary>
        /// Compares six live values with the snapshot, stopping at the first difference, then
        /// copies all six so the next tick compares fresh values. For example, if the focuser moves
        /// from 100 to 120 steps with nothing else changed, the step check fires, _FocuserPos
        /// becomes 120 and one render is queued; the next tick finds no difference and skips
        /// rendering.
        /// </summary>
        private void OnPageRefresh(object source, ElapsedEventArgs e)
        {            
            try
            {
                bool needUpdate = false;
                if (SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen)
                {
                    if (SharedResources.GetGemini(0).FocusControllerInstance.Homing != _IsHomingF)
                    {
                        needUpdate = true;
                    }
                    else if (SharedResources.GetGemini(0).FocusControllerInstance.Homed != _IsHomedF)
                    {
                        needUpdate = true;
                    }
                    else if (SharedResources.GetGemini(0).RotatorControllerInstance.Homed != _IsHomedR)
                    {
                        needUpdate = true;
                    }
                    else if (SharedResources.GetGemini(0).RotatorControllerInstance.Homing != _IsHomingR)
                    {
                        needUpdate = true;
                    }
                    else if (SharedResources.GetGemini(0).FocusControllerInstance.PositionInSteps != _FocuserPos)
                    {
                        needUpdate = true;
                    }
                    else if (SharedResources.GetGemini(0).RotatorControllerInstance.Position != _RotatorPA)
                    {
                        needUpdate = true;
                    }

                    if (needUpdate)
                    {
                        _IsHomedF = SharedResources.GetGemini(0).FocusControllerInstance.Homed;
                        _IsHomingF = SharedResources.GetGemini(0).FocusControllerInstance.Homing;
                        _IsHomedR = SharedResources.GetGemini(0).RotatorControllerInstance.Homed;
                        _IsHomingR = SharedResources.GetGemini(0).RotatorControllerInstance.Homing;
                        _FocuserPos = SharedResources.GetGemini(0).FocusControllerInstance.PositionInSteps;
                        _RotatorPA = SharedResources.GetGemini(0).RotatorControllerInstance.Position;

                        InvokeAsync(() => { try { StateHasChanged(); } catch { } });
                    }
                }                
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when the hub is closed. Otherwise it sends whatever was last buffered,
        /// either the typed value or the value seeded by Connect.
        /// </summary>
        private void SetBrightness()
        {
            if (SharedResources.GetGeminiConnectionManager(0).HubController.IsOpen)
            {
                SharedResources.GetGeminiConnectionManager(0).HubController.SetLedBrightness(_pendingBrightness);
            }
        }

        /// <summary>
        /// Refresh itself only queues a render through InvokeAsync. This handler also renders
        /// directly, because it is already on the render context.
        /// </summary>
        private void RefreshChanged()
        {
            Refresh();
            StateHasChanged();
        }

        /// <summary>
        /// Runs synchronously and blocks while discovering. It lists the serial ports, starts a UDP
        /// search, resolves the two names by DNS, pauses 125 ms and then reads DetectedIPs. It
        /// merges the results and chooses the default selections from the saved connection string.
        /// </summary>
        private void Refresh()
        {
            try
            {
                IPStrings.Clear();
                _searching = true;

                ComPorts.Clear();
                ComPorts.AddRange(SerialPort.GetPortNames());

                string currentSetting = SharedResources.GetConnectionString(0);
                try
                {
                    // A failure of the UDP search is ignored, so DNS results and serial ports are
                    // still listed.
                    MicrochipUdpDiscovery.Search(string.Empty);
                }
                catch { }

                // The DNS lookups run here, while the arguments to Union are built. Union itself
                // is deferred, so each later Contains or Any walks the merged sequence again.
                IEnumerable<ConnectionDetials> NetworkAddresses = SearchNetworkForGeminiDevices();
                Thread.Sleep(125);

                // Replies whose text contains "GEMINI" map to port 9760 and those containing
                // "OPTECWIFI" to 9761, the same ports used for the DNS names. Contains skips
                // endpoints already found, using ConnectionDetials equality.
                foreach (var ip in MicrochipUdpDiscovery.DetectedIPs)
                {
                    if (ip.Item2.Contains("GEMINI"))
                    {
                        var endpoint = new ConnectionDetials(ip.Item1.ToString(), 9760);
                        if (!NetworkAddresses.Contains(endpoint))
                        {
                            NetworkAddresses = NetworkAddresses.Concat(new ConnectionDetials[] { endpoint });
                        }
                    }
                    else if (ip.Item2.Contains("OPTECWIFI"))
                    {
                        var endpoint = new ConnectionDetials(ip.Item1.ToString(), 9761);
                        if (!NetworkAddresses.Contains(endpoint))
                        {
                            NetworkAddresses = NetworkAddresses.Concat(new ConnectionDetials[] { endpoint });
                        }

                    }
                }

                if (!NetworkAddresses.Any())
                {
                    // After this, IPStrings is never empty, so the IPStrings.Any() branch below
                    // always runs and "None Found" becomes the selected value when nothing was
                    // discovered.
                    IPStrings.Add("None Found");
                }

                foreach (var ip in NetworkAddresses)
                {
                    IPStrings.Add($"{ip.IPAddress}:{ip.PortNumber}");
                }

                // The mode flag changes only when the saved string matches an entry in a list.
                // Otherwise the first entry shown is preselected and the mode is left as it was.
                if (ComPorts.Contains(currentSetting))
                {
                    // For example, a saved "COM3" that is still present is reselected and switches
                    // the page to serial mode.
                    SelectedComPorts = currentSetting;
                    _serial = true;
                }
                else if(ComPorts.Any())
                {
                    SelectedComPorts = ComPorts.FirstOrDefault(port => !port.Contains("ttyAMA0")) ?? string.Empty;
                }

                // This check runs after the serial one. If the saved string somehow matched both
                // lists, network mode would win.
                if (IPStrings.Contains(currentSetting))
                {
                    SelectedEthernet = currentSetting;
                    _serial = false;
                }
                else if (IPStrings.Any())
                {
                    SelectedEthernet = IPStrings.First();                    
                }
            }
            catch (Exception ex)
            {
                DisplayError(ex.Message);
            }
            finally
            {
                // The render is only queued, while _searching is cleared right away. By the time
                // the queued render runs, the searching line is no longer shown.
                InvokeAsync(() => { StateHasChanged(); });
                _searching = false;
            }
        }

        /// <summary>
        /// Union drops endpoints that both names resolve to, comparing them as ConnectionDetials
        /// values.
        /// </summary>
        internal IEnumerable<ConnectionDetials> SearchNetworkForGeminiDevices()
        {
            return GetIPsForGeminiHost("GEMINI", 9760).Union(GetIPsForGeminiHost("OPTECWIFI", 9761));
        }

        /// <summary>
        /// Each name is resolved with Dns.GetHostAddresses and only IPv4 results are kept. A
        /// SocketException, such as a name that does not resolve, gives an empty list; any other
        /// exception propagates to Refresh's catch.
        /// </summary>
        private IEnumerable<ConnectionDetials> GetIPsForGeminiHost(string netbiosName, int port)
        {
            List<ConnectionDetials> detials = new List<ConnectionDetials>();

            try
            {
                // One endpoint per IPv4 address of the name; a name that does not resolve gives none.
                foreach (IPAddress address in Dns.GetHostAddresses(netbiosName))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        detials.Add(new ConnectionDetials(address.ToString(), port));
                    }
                }
            }
            catch (SocketException)
            {
            }

            return detials;
        }

        /// <summary>
        /// Every error path in the page ends here as a toast, so errors never reach the page
        /// itself.
        /// </summary>
        private void DisplayError(string error)
        {
            toastService.ShowError(error);
        }
    }
}
