using System.Collections.Generic;
using System.Globalization;

namespace DalroTix
{
    /// <summary>The rotator on a hub. Angles on the link are thousandths of a degree.</summary>
    public class Rotator : DeviceController
    {
        public Rotator(HubController hub) : base(hub, 'R')
        {
        }

        /// <summary>Degrees added to the mechanical angle to give the sky position angle.</summary>
        public float SkyPAOffset { get; set; }

        /// <summary>The sky position angle in degrees, from 0 up to 360.</summary>
        public float Position => (CurrentStatus.PositionInInstPA / 1000.0f + SkyPAOffset + 360.0f) % 360.0f;

        public RotatorStatus CurrentStatus
        {
            get
            {
                Dictionary<string, string> values = Values();
                return new RotatorStatus(int.Parse(values["Position"], CultureInfo.InvariantCulture), int.Parse(values["Target"], CultureInfo.InvariantCulture));
            }
        }

        public string Nickname => Value("Nickname");

        public bool DirectionReversed => Flag("Reversed");

        public int MaxPositionInSteps => Int("MaxPosition");

        public void SetDirectionReversed(bool reversed) => Set("Reversed", reversed);

        public void MoveToRotator(int thousandthsOfDegree) => Do("MOVE " + thousandthsOfDegree.ToString(CultureInfo.InvariantCulture));
    }

    public record RotatorStatus(int PositionInInstPA, int TargetPositionInInstPA);
}
