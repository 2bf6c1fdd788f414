/*
 * Exposes a focuser through the ASCOM IFocuserV4 interface by forwarding device calls to a
 * controller that SharedResources keeps per instance ID. At construction each driver object takes
 * a client ID from the shared connection manager. Connected and Link connect or disconnect that
 * client. Most device members call EnsureConnected first, so they throw NotConnectedException
 * until the client is connected. Action handles vendor commands by name: the name must be in the
 * supported list, and a switch then maps it to a controller call, a SharedResources lookup or a
 * string result. Temperature adds an offset that is read from shared storage at construction or
 * set through the SetTempOffset action.
 */
using ASCOM.Common;
using ASCOM.Common.DeviceInterfaces;
using GeminiAlpaca;
using DalroTix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Timers;

namespace ASCOM.DalroTix
{
    [Guid("ae9ee37d-8c33-434d-8bae-53adc1996e6b")]
    [ClassInterface(ClassInterfaceType.None)]
    [ServedClassName("Gemini Focuser")]
    [ProgId("ASCOM.GarroNor.Focuser")]
    /// <inheritdoc />
    public class Focuser : IFocuserV4
    {

        /// <summary>
        /// SupportedActions returns this list as it is, so a caller gets the same list object that
        /// Action checks names against.
        /// </summary>
        private readonly List<string> GeminiSupportedActions;
        /// <summary>
        /// Issued once in the constructor and then used for every connect, disconnect and
        /// connection check this object makes, including ForceHubDisconnect.
        /// </summary>
        private readonly Guid clientId;
        /// <summary>
        /// Every SharedResources lookup is keyed by this value. Neither its initializer nor the
        /// constructor assigns it, so it holds the int default 0.
        /// </summary>
        private readonly int InstanceID;
        private readonly string ProgID = "ASCOM.GarroNor.Focuser";
        /// <summary>
        /// Added to the controller's Celsius reading in Temperature, so it is in the same unit. For
        /// example, a probe reading of 12.3 with an offset of -0.5 reports 11.8.
        /// </summary>
        private double TemperatureOffset;

        /// <summary>
        /// Looked up on every access rather than cached, so each use goes through
        /// SharedResources.GetGemini with the current instance ID.
        /// </summary>
        private global::DalroTix.Focuser Controller
        {
            get { return SharedResources.GetGemini(InstanceID).FocusControllerInstance; }
        }

        #region constructor
        public Focuser()
        {
            try
            {
                // Uses the ProgId attribute on the runtime type when one is present. Because
                // inherit is false, a subclass without its own attribute gets null here and falls
                // back to SharedResources.
                ProgID = GetType().GetCustomAttribute<ProgIdAttribute>(false)?.Value ?? SharedResources.GetProgIDFocuser(InstanceID);
            }
            catch (Exception e)
            {
                // A failure only leaves ProgID at its initializer value and is logged.
                // Construction goes on, and the later client ID and offset reads are not guarded
                // by this try.
                Program.Logger.LogError($"Failed to read Focuser Instance ID with error:");
                Program.Logger.LogError(e.Message);
            }

            Program.Logger.LogInformation($"Constructing new instance {InstanceID} of Gemini ASCOM Focuser");
            // Read once at construction, so a stored offset changed later by another object is
            // not seen by this one until a new one is made.
            TemperatureOffset = SharedResources.GetTemperatureOffset(InstanceID);
            // Each construction asks the manager for a new ID. This happens after the offset read
            // and before the action list is built.
            clientId = SharedResources.GetGeminiConnectionManager(InstanceID).GetNewClientId();
            // Names are matched case-sensitively by Contains; every listed name has a case in
            // Action.
            GeminiSupportedActions = new List<string> { "HomeDevice", "CenterDevice", "GetDeviceNickname", "SetDeviceNickname", "GetTempCoeffValue", "SetTempCoeffValue", "GetSelectedTempCompMode", "SetTempCompMode", "GetTempComp", "SetTempComp", "GetTempCoeffName", "SetTempCoeffName", "GetDeviceType", "SetDeviceType", "GetBacklashCompSteps", "SetBacklashCompSteps", "GetBacklashCompEnabled", "SetBacklashCompEnabled", "GetFirmwareVersion", "GetCOMPortName", "ForceHubDisconnect", "GetConnectionType", "SetTempCompAtStart", "GetTempCompAtStart", "SetTempOffset", "GetTempOffset", "GetInOutKeypad", "ResetToDefaults", "Reboot", "GetIsHomed", "GetIsHoming", "GetLED", "SetLED" };
        }

        #endregion

        /// <summary>
        /// Does nothing. This class shows no configuration UI.
        /// </summary>
        public void SetupDialog()
        {
        }

        /// <inheritdoc />
        public string Action(string actionName, string actionParameters)
        {
            //throws notImplemented if not supported
            if (!GeminiSupportedActions.Contains(actionName))
            {
                // Unknown names are rejected before the connection check, so a caller learns that
                // an action is unsupported even while disconnected.
                throw new ActionNotImplementedException("The requested action (" + actionName + ") is not supported by this driver.");
            }

            // Checked once for every supported action, including those that only read shared
            // settings, such as GetCOMPortName or GetTempOffset.
            EnsureConnected();

            // Setter actions never assign this, so on success they return an empty string.
            string retVal = string.Empty;

            switch (actionName)
            {
                case "HomeDevice":
                    Controller.Home();
                    break;

                case "GetIsHomed":
                    // bool.ToString gives "True" or "False", which bool.Parse in the matching Set
                    // actions accepts back.
                    retVal = Controller.Homed.ToString();
                    break;

                case "GetIsHoming":
                    retVal = Controller.Homing.ToString();
                    break;

                case "CenterDevice":
                    Controller.Center();
                    break;

                case "GetDeviceNickname":
                    retVal = Controller.CurrentConfiguration.Nickname;
                    break;

                case "SetDeviceNickname":
                    Controller.SetNickname(actionParameters);
                    break;

                case "GetTempCoeffValue":

                    try
                    {
                        // Only the first character is read. An empty parameter throws
                        // IndexOutOfRangeException and a null one throws NullReferenceException,
                        // and the catch below turns either into DriverException.
                        char name = actionParameters[0];
                        List<int> coefficients = Controller.CurrentConfiguration.TemperatureCoefficients;
                        // Converts a letter to a list index, for example 'C' - 'A' = 2. The upper
                        // bound is the list's Count, not a fixed five. A lowercase 'c' gives 34,
                        // which the check below rejects unless the list is that long.
                        int index = name - 'A';

                        if (index < 0 || index >= coefficients.Count)
                        {
                            throw new InvalidValueException("action GetTempCoeffValue index parameter", name.ToString(CultureInfo.InvariantCulture), "'A' through 'E'");
                        }

                        retVal = coefficients[index].ToString(CultureInfo.InvariantCulture);
                    }
                    catch (Exception e)
                    {
                        // Rewraps every exception, including the InvalidValueException above, as a
                        // DriverException that carries only the message.
                        throw new DriverException(e.Message);
                    }

                    break;

                case "SetTempCoeffValue":
                    // Expects "letter|value": for example, "B|-12" gives letter 'B' and value -12.
                    // A null parameter throws NullReferenceException here rather than
                    // DriverException.
                    string[] parameterArray = actionParameters.Split('|');
                    if (parameterArray.Length != 2)
                    {
                        throw new DriverException("The SetTempCoeffValue action requires exactly two parameters for (1)Mode and (2)New Value delimited by the | character." + parameterArray.Length + " parameters were received.");
                    }

                    // Only the first character of the first part is used, so "Bxyz|5" targets 'B'.
                    // An empty first part throws IndexOutOfRangeException. The letter is not
                    // range-checked here and goes to the controller as it is.
                    char letter = parameterArray[0][0];
                    int coefficientValue;

                    // Parsed with the current culture and no range check. Text that is not an
                    // integer, or that overflows int, is rejected with DriverException.
                    if (!int.TryParse(parameterArray[1], out coefficientValue))
                    {
                        throw new DriverException("The SetTempCoeffvalue action expects a valid integer for its second parameter. " + parameterArray[1] + " was received");
                    }

                    Controller.SetTemperatureCompensationCoefficient(letter, coefficientValue);

                    break;

                case "GetBacklashCompSteps":
                    retVal = Controller.BacklashCompensationSteps.ToString(CultureInfo.InvariantCulture);
                    break;

                case "SetBacklashCompSteps":
                    // Int32.Parse throws FormatException or OverflowException on bad input, and
                    // these reach the caller without being wrapped in DriverException.
                    Controller.SetBacklashCompensationSteps(Int32.Parse(actionParameters));
                    break;

                case "GetBacklashCompEnabled":
                    retVal = Controller.BacklashCompensationEnabled.ToString(CultureInfo.InvariantCulture);
                    break;

                case "SetBacklashCompEnabled":
                    // bool.Parse accepts "true" or "false" in any letter case, with surrounding
                    // whitespace, and throws FormatException for anything else.
                    Controller.SetBacklashCompensationMode(bool.Parse(actionParameters));
                    break;

                case "GetTempCoeffName":
                    // Names come from SharedResources, not the controller. Any parameter other
                    // than a single uppercase A to E returns an empty string without an error.
                    switch (actionParameters)
                    {
                        case ("A"):
                            retVal = SharedResources.GetTCName(InstanceID, 'A');
                            break;

                        case ("B"):
                            retVal = SharedResources.GetTCName(InstanceID, 'B');
                            break;

                        case ("C"):
                            retVal = SharedResources.GetTCName(InstanceID, 'C');
                            break;

                        case ("D"):
                            retVal = SharedResources.GetTCName(InstanceID, 'D');
                            break;

                        case ("E"):
                            retVal = SharedResources.GetTCName(InstanceID, 'E');
                            break;

                        default:
                            break;
                    }

                    break;

                case "SetTempCoeffName":
                    // Expects "letter|name". The slot is chosen by the first character, and the
                    // name is the text between the first and second '|'. A letter outside A to E
                    // is ignored without an error. If a known letter has no '|' after it,
                    // nameArray[1] throws IndexOutOfRangeException.
                    string[] nameArray = actionParameters.Split('|');

                    switch (nameArray[0][0])
                    {
                        case ('A'):
                            SharedResources.SetTCName(InstanceID, 'A', nameArray[1]);
                            break;

                        case ('B'):
                            SharedResources.SetTCName(InstanceID, 'B', nameArray[1]);
                            break;

                        case ('C'):
                            SharedResources.SetTCName(InstanceID, 'C', nameArray[1]);
                            break;

                        case ('D'):
                            SharedResources.SetTCName(InstanceID, 'D', nameArray[1]);
                            break;

                        case ('E'):
                            SharedResources.SetTCName(InstanceID, 'E', nameArray[1]);
                            break;

                        default:
                            break;
                    }

                    break;

                case "GetSelectedTempCompMode":
                    retVal = Controller.TemperatureCompensationMode.ToString(CultureInfo.InvariantCulture);
                    break;

                case "SetTempCompMode":
                    // Only the first character is passed on. Which mode letters are accepted is up
                    // to the controller.
                    Controller.SetTemperatureCompensationMode(actionParameters[0]);
                    break;

                case "GetTempComp":
                    retVal = Controller.TemperatureCompensationEnabled.ToString();
                    break;

                case "SetTempComp":
                    Controller.EnableTemperatureCompensation(Boolean.Parse(actionParameters));
                    break;

                case "GetDeviceType":
                    retVal = Controller.DeviceType.ToString(CultureInfo.InvariantCulture);
                    break;

                case "SetDeviceType":
                    Controller.SetDeviceType(actionParameters[0]);
                    break;

                case "ResetToDefaults":
                    Controller.ResetFoc();
                    break;

                case "GetFirmwareVersion":
                    // Read from the hub configuration held by the connection manager, not from the
                    // focuser controller.
                    retVal = SharedResources.GetGeminiConnectionManager(InstanceID).HubController.HubConfiguration.FirmwareVersion;
                    break;

                case "ForceHubDisconnect":
                    // Disconnects only this object's client ID, the same ID that the Connected
                    // getter queries.
                    SharedResources.GetGeminiConnectionManager(InstanceID).DisconnectClient(clientId);
                    break;

                case "SetTempCompAtStart":
                    Controller.SetTemperatureCompensationModeAtStartup(Boolean.Parse(actionParameters));
                    break;

                case "GetTempCompAtStart":
                    retVal = Controller.TemperatureCompensationEnabledAtStartup.ToString(CultureInfo.InvariantCulture);
                    break;

                case "GetCOMPortName":
                    retVal = SharedResources.GetCOMPort(InstanceID);
                    break;

                case "GetTempOffset":
                    // Reports the stored value, not the TemperatureOffset field that Temperature
                    // uses.
                    retVal = SharedResources.GetTemperatureOffset(InstanceID).ToString(CultureInfo.InvariantCulture);
                    break;

                case "SetTempOffset":
                    // Stored for every later driver object, and used by this one from now on.
                    TemperatureOffset = double.Parse(actionParameters, CultureInfo.InvariantCulture);
                    // Parsed with the invariant culture, so the separator is '.', as in "-1.5". A
                    // failed parse throws before the assignment, so neither the field nor the
                    // stored value changes.
                    SharedResources.SetTemperatureOffset(InstanceID, TemperatureOffset);
                    break;

                case "GetConnectionType":
                    // An IsSerial value of true gives "Serial", and false gives "TCP".
                    retVal = SharedResources.GetGeminiConnectionManager(InstanceID).HubController.IsSerial ? "Serial" : "TCP";
                    break;

                case "GetInOutKeypad":
                    retVal = Controller.RemoteInOutControllerDetected.ToString();
                    break;

                case "SetLED":
                    int brightness;
                    // Accepts 0 through 100 inclusive. Values such as "101" or "-1", and text that
                    // is not an integer, throw DriverException.
                    if (int.TryParse(actionParameters, out brightness))
                    {
                        if (brightness < 0 || brightness > 100)
                        {
                            throw new DriverException($"The LED Brightness must be in the range of 0 to 100. {brightness} was received");
                        }

                        // Brightness is set on the hub controller reached through the Gemini
                        // instance, not through the focuser controller.
                        SharedResources.GetGemini(InstanceID).GeminiInstance.HubController.SetLedBrightness(brightness);
                    }
                    else
                    {
                        throw new DriverException("The LED Brightness action expects a valid integer. " + actionParameters + " was received");
                    }

                    break;

                case "GetLED":
                    retVal = SharedResources.GetGemini(InstanceID).GeminiInstance.HubController.HubConfiguration.LedBrightness.ToString();
                    break;

                case "Reboot":
                    Controller.Reboot();
                    break;

                default:
                    // Reached only by a name that is in the supported list but has no case above.
                    throw new DriverException("A supported action was requested but the driver does not implement it. Requested Action = " + actionName);
            }

            return retVal;
        }

        private void EnsureConnected()
        {
            if (!Connected)
            {
                throw new NotConnectedException("Operation cannot be completed. Device is not connected.");
            }
        }

        /// <inheritdoc />
        public void CommandBlind(string command, bool raw = false)
        {
            throw new MethodNotImplementedException("CommandBlind");
        }

        /// <inheritdoc />
        public bool CommandBool(string command, bool raw = false)
        {
            throw new MethodNotImplementedException("CommandBool");
        }

        /// <inheritdoc />
        public string CommandString(string command, bool raw = false)
        {
            throw new MethodNotImplementedException("CommandString");
        }

        /// <inheritdoc />
        public void Dispose()
        {
             
        }

        /// <inheritdoc />
        public void Halt()
        {
            EnsureConnected();
            Controller.Halt();
        }

        /// <inheritdoc />
        public void Move(int value)
        {
            EnsureConnected();
            // Absolute returns true, so value is a target step position. It is passed to the
            // controller without being checked against MaxStep.
            Controller.MoveTo(value);
        }

        #region Device
        /// <summary>
        /// These two methods throw. Connection is handled only through the Connected and Link
        /// setters.
        /// </summary>
        public void Connect() { throw new System.NotImplementedException(); }
        public void Disconnect() { throw new System.NotImplementedException(); }


        /// <inheritdoc />
        public bool Connected
        {
            get { return SharedResources.GetGeminiConnectionManager(InstanceID).IsClientConnected(clientId);
            }
            set
            {
                // Compares with the current state first, so setting the value the object already
                // has makes no call to the connection manager.
                if (Connected != value)
                {
                    if (value)
                    {
                        SharedResources.GetGeminiConnectionManager(InstanceID).ConnectClient(clientId);
                    }
                    else
                    {
                        SharedResources.GetGeminiConnectionManager(InstanceID).DisconnectClient(clientId);
                    }
                }
            }
        }

        /// <inheritdoc />
        public string Description
        {
            get { return "Lumetrix Gemini & Hercules focusing rotator"; }
        }

        /// <inheritdoc />
        public string DriverInfo
        {
            get
            {
                Version driverVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return $"Gemini Focusing Rotator - Driver version {driverVersion.Major}.{driverVersion.Minor}.{driverVersion.Revision}";
            }
        }

        /// <inheritdoc />
        public string DriverVersion
        {
            get
            {
                Version driverVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", driverVersion.Major, driverVersion.Minor);
            }
        }

        /// <inheritdoc />
        public short InterfaceVersion
        {
            get { return 3; }
        }
        /// <inheritdoc />
        public string Name
        {
            get { return "Gemini Focuser"; }
        }

        /// <inheritdoc />
        public IList<string> SupportedActions
        {
            get { return GeminiSupportedActions; }
        }
        #endregion

        /// <inheritdoc />
        public bool Absolute
        {
            get { return true; }
        }

        /// <inheritdoc />
        public bool IsMoving
        {
            get
            {
                EnsureConnected();
                // Homing counts as moving, so a client polling IsMoving also waits out a homing
                // run started by HomeDevice.
                return Controller.Moving || Controller.Homing;
            }
        }

        /// <inheritdoc />
        public bool Link
        {
            // Behaves the same as Connected and works on the same client ID, so each property
            // always reflects changes made through the other.
            get { return SharedResources.GetGeminiConnectionManager(InstanceID).IsClientConnected(clientId); }
            set
            {
                if (Link != value)
                {
                    if (value)
                    {
                        SharedResources.GetGeminiConnectionManager(InstanceID).ConnectClient(clientId);
                    }
                    else
                    {
                        SharedResources.GetGeminiConnectionManager(InstanceID).DisconnectClient(clientId);
                    }
                }
            }
        }

        /// <inheritdoc />
        public int MaxIncrement
        {
            // Equal to MaxStep, so one Move may cover the whole travel. It also inherits MaxStep's
            // connection check.
            get { return MaxStep; }
        }

        /// <inheritdoc />
        public int MaxStep
        {
            get
            {
                EnsureConnected();
                return Controller.CurrentConfiguration.MaximumPosition;
            }
        }

        /// <inheritdoc />
        public int Position
        {
            get
            {
                EnsureConnected();
                return Controller.PositionInSteps;
            }
        }

        /// <inheritdoc />
        public double StepSize
        {
            get
            {
                EnsureConnected();
                return Controller.StepSizeInMicrons;
            }
        }

        /// <inheritdoc />
        public bool TempComp
        {
            get
            {
                EnsureConnected();
                return Controller.TemperatureCompensationEnabled;
            }

            set
            {
                EnsureConnected();

                // A detected probe is required for either value, so even setting false throws when
                // no probe is attached.
                if (!TempCompAvailable)
                {
                    throw new PropertyNotImplementedException("The probe must be connected to use Temp Comp.");
                }

                Controller.EnableTemperatureCompensation(value);
            }
        }

        /// <inheritdoc />
        public bool TempCompAvailable
        {
            get
            {
                EnsureConnected();
                return Controller.CurrentStatus.TemperatureProbeDetected;
            }
        }

        /// <inheritdoc />
        public double Temperature
        {
            get
            {
                // TempCompAvailable makes the connection check, so a call while disconnected
                // throws NotConnectedException before the probe test.
                if (TempCompAvailable)
                {
                    return Controller.TemperatureInCelsius + TemperatureOffset;
                }

                throw new PropertyNotImplementedException("Cannot read temperature without temperature probe attached.");
            }
        }
        
        /// <summary>
        /// Both members throw NotImplementedException when read.
        /// </summary>
        public bool Connecting => throw new System.NotImplementedException();

        public List<StateValue> DeviceState => throw new System.NotImplementedException();
    }
}
