/*
 * Exposes a rotator through the ASCOM IRotatorV4 interface by forwarding calls to a controller
 * that SharedResources keeps per instance ID, with connection tracked through a client ID from the
 * shared connection manager. Angles are handled in two frames. The mechanical angle is what the
 * controller reports in thousandths of a degree. The sky angle adds SkyPAOffset and wraps into 0
 * to 360. Sync sets that offset from a given sky angle and saves it to an XML profile, and the
 * constructor loads it back. Move and MoveAbsolute both end in MoveMechanical, which normalizes
 * the angle and sends whole thousandths of a degree to the controller.
 */
using ASCOM.Common;
using ASCOM.Common.DeviceInterfaces;
using GeminiAlpaca;
using DalroTix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ASCOM.DalroTix
{
    [Guid("693f7955-578b-4f46-8f89-fa1ab7938584")]
    [ClassInterface(ClassInterfaceType.None)]
    [ServedClassName("Gemini Rotator")]
    [ProgId("ASCOM.DalroTix.Rotator")]
    public class Rotator : IRotatorV4
    {
        private readonly Guid clientId;
        private readonly List<string> geminiSupportedActions;
        /// <summary>
        /// These assembly fields are filled by GetVersionInformation during construction and read
        /// by DriverInfo and DriverVersion.
        /// </summary>
        private string assemblyCopyright;
        private string assemblyInformationalVersion;
        private Version assemblyVersion;
        /// <summary>
        /// Every SharedResources lookup is keyed by this value. Neither its initializer nor the
        /// constructor assigns it, so it holds the int default 0.
        /// </summary>
        private readonly int InstanceID;
        private readonly string ProgID = "ASCOM.GarroNor.Rotator";

        private global::DalroTix.Rotator Controller
        {
            get
            {
                return SharedResources.GetGemini(InstanceID).RotatorControllerInstance;
            }
        }

        /// <summary>
        /// The order of steps matters. The action list must exist before PopulateSupportedActions
        /// adds to it, and version data is loaded before any property can read it.
        /// </summary>
        public Rotator()
        {
            try
            {
                // Uses the ProgId attribute when present. A failure is only logged and leaves the
                // initializer value in place.
                ProgID = GetType().GetCustomAttribute<ProgIdAttribute>(false)?.Value ?? SharedResources.GetProgIDRotator(InstanceID);
            }
            catch (Exception e)
            {
                Program.Logger.LogError($"Failed to read Rotator Instance ID with error:");
                Program.Logger.LogError(e.Message);
            }

            Program.Logger.LogInformation($"Constructing new instance {InstanceID} of Gemini ASCOM Rotator");
            clientId = SharedResources.GetGeminiConnectionManager(InstanceID).GetNewClientId();
            geminiSupportedActions = new List<string>();
            PopulateSupportedActions();
            GetVersionInformation();
            // Loads the last synced sky offset into the shared controller, so a new driver object
            // reports sky angles with that offset.
            ReadProfile();
        }

        private void GetVersionInformation()
        {
            System.Reflection.Assembly thisAssembly;

            thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            assemblyVersion = thisAssembly.GetName().Version;
            try
            {
                System.Reflection.AssemblyInformationalVersionAttribute iVersion = thisAssembly.FirstAttributeOfType<System.Reflection.AssemblyInformationalVersionAttribute>();
                // If the lookup or the property read throws, for example because no such attribute
                // exists, the catch below builds a fallback string instead.
                assemblyInformationalVersion = iVersion.InformationalVersion;
            }
            catch
            {
                // If assemblyVersion is null, the ?. operator yields an empty string, so only the
                // suffix is left.
                assemblyInformationalVersion = assemblyVersion?.ToString() + " uncontrolled build";
            }
            try
            {
                System.Reflection.AssemblyCopyrightAttribute copyright = thisAssembly.FirstAttributeOfType<System.Reflection.AssemblyCopyrightAttribute>();
                assemblyCopyright = copyright.Copyright;
            }
            catch
            {
                assemblyCopyright = "Copyrighted work, all rights reserved";
            }
        }

        private void PopulateSupportedActions()
        {
            // Only these ten names pass Action's check, and each has a case there.
            geminiSupportedActions.Add("HomeDevice");
            geminiSupportedActions.Add("GetDeviceNickname");
            geminiSupportedActions.Add("SetDeviceNickname");

            geminiSupportedActions.Add("GetBacklashCompSteps");
            geminiSupportedActions.Add("SetBacklashCompSteps");
            geminiSupportedActions.Add("GetBacklashCompEnabled");
            geminiSupportedActions.Add("SetBacklashCompEnabled");

            geminiSupportedActions.Add("ForceHubDisconnect");
            geminiSupportedActions.Add("GetIsHomed");
            geminiSupportedActions.Add("GetIsHoming");
        }

        private void AssertConnected()
        {
            if (!Connected)
            {
                throw new NotConnectedException("Operation cannot be completed. Device is not connected.");
            }
        }

        /// <inheritdoc />
        public void SetupDialog()
        {
        }

        /// <inheritdoc />
        public string Action(string actionName, string actionParameters)
        {
            //throws notImplemented if not supported
            if (!geminiSupportedActions.Contains(actionName))
            {
                throw new ActionNotImplementedException("The requested action (" + actionName + ") is not supported by this driver.");
            }

            // No connection check is made at this point. Each action goes straight to the
            // controller or the connection manager.
            string retVal = string.Empty;

            switch (actionName)
            {
                case "HomeDevice":
                    Controller.Home();
                    break;

                case "GetIsHomed":
                    retVal = Controller.Homed.ToString();
                    break;

                case "GetDeviceNickname":
                    retVal = Controller.Nickname;
                    break;

                case "SetDeviceNickname":
                    Controller.SetNickname(actionParameters);
                    break;

                case "GetBacklashCompSteps":
                    retVal = Controller.BacklashCompensationSteps.ToString(CultureInfo.InvariantCulture);
                    break;

                case "SetBacklashCompSteps":
                    // Int32.Parse throws FormatException or OverflowException on bad input,
                    // unwrapped.
                    Controller.SetBacklashCompensationSteps(Int32.Parse(actionParameters));
                    break;

                case "GetBacklashCompEnabled":
                    retVal = Controller.BacklashCompensationEnabled.ToString();
                    break;

                case "SetBacklashCompEnabled":
                    Controller.SetBacklashCompensationMode(Boolean.Parse(actionParameters));
                    break;

                case "ForceHubDisconnect":
                    SharedResources.GetGeminiConnectionManager(InstanceID).DisconnectClient(clientId);
                    break;

                case "GetIsHoming":
                    retVal = Controller.Homing.ToString();
                    break;

                default:
                    throw new DriverException("A supported action was requested but the driver does not implement it. Requested Action = " + actionName);
            }

            return retVal;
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
            AssertConnected();
            Controller.Halt();
        }

        /// <inheritdoc />
        public void Move(float deltaDegrees)
        {
            AssertConnected();
            // Relative move from the current mechanical angle, wrapped into 0 to 360. For example,
            // 350 + 20 = 370 becomes 10, and 5 - 20 = -15 becomes 345.
            MoveMechanical(NormalizeAngle(MechanicalPosition + deltaDegrees));
        }

        /// <inheritdoc />
        public void MoveAbsolute(float position)
        {
            AssertConnected();
            // Converts a sky angle to a mechanical one. Adding 36000 (100 turns) keeps the value
            // positive before %. For example, position 10 with an offset of 30 gives (10 - 30 +
            // 36000) % 360 = 340.
            MoveMechanical((position - Controller.SkyPAOffset + 360.0f * 100) % 360);
        }

        #region Device
        public void Connect() { throw new System.NotImplementedException(); }
        public void Disconnect() { throw new System.NotImplementedException(); }

        /// <inheritdoc />
        public bool Connected
        {
            get
            {
                return SharedResources.GetGeminiConnectionManager(InstanceID).IsClientConnected(clientId);
            }
            set
            {
                // A setter call that matches the current state does nothing, so repeated connects
                // or disconnects reach the manager only once.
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
            get { return "This driver is written by Lumetrix Inc. It is intended to be used with Lumetrix's Gemini Focusing Rotator."; }
        }

        /// <inheritdoc />
        public string DriverInfo
        {
            get
            {
                // AppendLine adds Environment.NewLine, so the result spans several lines, ending
                // with a line break.
                StringBuilder driverInfo = new StringBuilder("Lumetrix Gemini & Hercules Focusing Rotator, version ");
                driverInfo.AppendLine(DriverVersion);
                driverInfo.Append("Assembly Version: "); driverInfo.AppendLine(assemblyInformationalVersion);
                driverInfo.AppendLine(assemblyCopyright);
                driverInfo.AppendLine("Lumetrix Gemini & Hercules Driver");
                return driverInfo.ToString();
            }
        }

        /// <inheritdoc />
        public string DriverVersion
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", assemblyVersion.Major, assemblyVersion.Minor);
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
            get { return "Gemini Rotator"; }
        }

        /// <inheritdoc />
        public IList<string> SupportedActions
        {
            get { return geminiSupportedActions; }
        }
        #endregion

        /// <inheritdoc />
        public bool CanReverse
        {
            get { return true; }
        }

        /// <inheritdoc />
        public bool IsMoving
        {
            get
            {
                AssertConnected();
                // Homing counts as moving, so polling IsMoving also waits out a homing run started
                // by HomeDevice.
                return Controller.Moving || Controller.Homing;
            }
        }

        /// <inheritdoc />
        public float Position
        {
            get
            {
                // Sky angle: the mechanical angle plus the offset, wrapped once. Adding 360 covers
                // sums down to -360. For example, mechanical 340 with offset 30 gives (340 + 30 +
                // 360) % 360 = 10. It is read without a connection check.
                return (MechanicalPosition + Controller.SkyPAOffset + 360.0f) % 360.0f;
            }
        }

        /// <inheritdoc />
        public bool Reverse
        {
            get
            {
                AssertConnected();
                return Controller.DirectionReversed;
            }
            set
            {
                AssertConnected();
                Controller.SetDirectionReversed(value);
            }
        }

        /// <inheritdoc />
        public float StepSize
        {
            get
            {
                AssertConnected();
                // One full turn divided by the step count: for example, 36000 steps gives 0.01
                // degrees per step.
                return (float)(360.0 / Controller.MaxPositionInSteps);
            }
        }

        /// <inheritdoc />
        public float TargetPosition
        {
            get
            {
                // The controller reports angles in thousandths of a degree, so 123456 means
                // 123.456 degrees. The sky offset is added as in Position.
                return ((float)(Controller.CurrentStatus.TargetPositionInInstPA / 1000.0) + Controller.SkyPAOffset + 360.0f) % 360.0f;
            }
        }

        private static float NormalizeAngle(float pos)
        {
            // Values of 360 and above wrap with %, so 725 becomes 5.
            if (pos >= 360.0)
            {
                return pos % 360.0f;
            }

            if (pos < 0.0)
            {
                // Adding 3,600,000, a multiple of 360, makes a negative angle positive before %,
                // so -10 becomes 350. The sum is taken in double, which keeps the thousandths at
                // this magnitude.
                return (float)((1000.0 * 3600.0 + pos) % 360.0);
            }

            // Angles from 0 up to just under 360 are returned unchanged.
            return pos;
        }

        /// <inheritdoc />
        public float MechanicalPosition
        {
            get
            {
                // The controller's angle in thousandths of a degree, converted to degrees with no
                // offset and no wrap.
                return (float)(Controller.CurrentStatus.PositionInInstPA / 1000.0);
            }
        }

        public bool Connecting => throw new System.NotImplementedException();

        public List<StateValue> DeviceState => throw new System.NotImplementedException();

        /// <inheritdoc />
        public void Sync(float position)
        {
            // The offset is the sky angle minus the current mechanical angle. Syncing to 100 at
            // mechanical 70 stores 30, so Position then reads 100. A negative offset is allowed,
            // because Position's wrap absorbs it.
            Controller.SkyPAOffset = position - MechanicalPosition;
            // Saved at once, so the ReadProfile of a later driver object picks it up.
            WriteProfile();
        }

        /// <inheritdoc />
        public void MoveMechanical(float position)
        {
            AssertConnected();
            // Degrees become integer thousandths, truncated toward zero, so 123.4567 is sent as
            // 123456.
            Controller.MoveToRotator((int)(NormalizeAngle(position) * 1000));
        }

        internal void ReadProfile()
        {
            // The profile name is a fixed string, so every driver object reads and writes the same
            // stored offset.
            ASCOM.Tools.XMLProfile driverProfile = new ASCOM.Tools.XMLProfile("ASCOM.GarroNor.Rotator", "rotator");

            try
            {
                Controller.SkyPAOffset = (float)Convert.ToDouble(driverProfile.GetValue("SkyPAOffset", "0"));
            }
            catch
            {
                driverProfile.WriteValue("SkyPAOffset", "0");
            }
        }

        internal void WriteProfile()
        {
            ASCOM.Tools.XMLProfile driverProfile = new ASCOM.Tools.XMLProfile("ASCOM.GarroNor.Rotator", "rotator");
            // float.ToString uses the current culture, which is the same culture ReadProfile
            // parses with.
            driverProfile.WriteValue("SkyPAOffset", Controller.SkyPAOffset.ToString());
        }
    }
}
