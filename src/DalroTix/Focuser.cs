/*
 * Exposes the focuser, device letter F, through the shared hub calls. Each property parses one
 * field of a fresh GET reply, while CurrentConfiguration reads all values once and builds its
 * record from that single reply. Commands go as DO lines and settings as SET lines, and every
 * number is parsed and written in the invariant culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalroTix
{
    /// <summary>The focuser on a hub.</summary>
    public class Focuser : DeviceController
    {
        public Focuser(HubController hub) : base(hub, 'F')
        {
        }

        public int PositionInSteps => Int("Position");

        public double StepSizeInMicrons => double.Parse(Value("StepSize"), CultureInfo.InvariantCulture);

        public double TemperatureInCelsius => double.Parse(Value("Temperature"), CultureInfo.InvariantCulture);

        public FocuserStatus CurrentStatus => new FocuserStatus(Flag("Probe"));

        public FocuserConfiguration CurrentConfiguration
        {
            get
            {
                Dictionary<string, string> values = Values();
                // The five coefficients A to E come from one reply and keep that order, so index 0
                // is A. A missing TempCoeff field throws KeyNotFoundException.
                List<int> coefficients = "ABCDE".Select(letter => int.Parse(values["TempCoeff" + letter], CultureInfo.InvariantCulture)).ToList();
                return new FocuserConfiguration(values["Nickname"], coefficients, int.Parse(values["MaxPosition"], CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Only the first character of the reply is kept, so an empty value throws
        /// IndexOutOfRangeException. DeviceType reads the same way.
        /// </summary>
        public char TemperatureCompensationMode => Value("TempCompMode")[0];

        public bool TemperatureCompensationEnabled => Flag("TempComp");

        public bool TemperatureCompensationEnabledAtStartup => Flag("TempCompAtStart");

        public char DeviceType => Value("DeviceType")[0];

        public bool RemoteInOutControllerDetected => Flag("InOutKeypad");

        /// <summary>
        /// No range check is made here, so limits are left to the hub. For example, MoveTo(1500)
        /// sends "F DO MOVE 1500".
        /// </summary>
        public void MoveTo(int position) => Do("MOVE " + position.ToString(CultureInfo.InvariantCulture));

        public void Center() => Do("CENTER");

        public void ResetFoc() => Do("RESET");

        public void Reboot() => Do("REBOOT");

        /// <summary>
        /// For example, ('C', 86) sends "F SET TempCoeffC 86".
        /// </summary>
        public void SetTemperatureCompensationCoefficient(char letter, int value) => Set("TempCoeff" + letter, value);

        public void SetTemperatureCompensationMode(char mode) => Set("TempCompMode", mode);

        public void EnableTemperatureCompensation(bool enabled) => Set("TempComp", enabled);

        public void SetTemperatureCompensationModeAtStartup(bool enabled) => Set("TempCompAtStart", enabled);

        public void SetDeviceType(char deviceType) => Set("DeviceType", deviceType);
    }

    public record FocuserStatus(bool TemperatureProbeDetected);

    public record FocuserConfiguration(string Nickname, List<int> TemperatureCoefficients, int MaximumPosition);
}
