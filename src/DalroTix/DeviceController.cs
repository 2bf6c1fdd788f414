/*
 * Gives the focuser and rotator one way to talk to the hub. Every property reads a fresh GET reply
 * for the device letter and picks one field from it, and every setter or command sends one SET or
 * DO line and waits for the hub's reply. Nothing is cached, so each property read is a separate
 * round trip, and reading two properties gives two separate snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalroTix
{
    /// <summary>
    /// What the focuser and the rotator on a hub share: every value is read from the hub and every
    /// setting and command is sent to it, under the device's letter.
    /// </summary>
    public abstract class DeviceController
    {
        private readonly HubController hub;
        private readonly char device;

        protected DeviceController(HubController hub, char device)
        {
            this.hub = hub;
            this.device = device;
        }

        public bool Homed => Flag("Homed");

        public bool Homing => Flag("Homing");

        public bool Moving => Flag("Moving");

        public int BacklashCompensationSteps => Int("BacklashSteps");

        public bool BacklashCompensationEnabled => Flag("BacklashEnabled");

        public void Home() => Do("HOME");

        public void Halt() => Do("HALT");

        public void SetNickname(string nickname) => Set("Nickname", nickname);

        public void SetBacklashCompensationSteps(int steps) => Set("BacklashSteps", steps);

        public void SetBacklashCompensationMode(bool enabled) => Set("BacklashEnabled", enabled);

        /// <summary>
        /// Each call sends a new GET. A name missing from the reply makes Value throw
        /// KeyNotFoundException.
        /// </summary>
        protected Dictionary<string, string> Values() => hub.Query(device);

        protected string Value(string name) => Values()[name];

        protected int Int(string name) => int.Parse(Value(name), CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the exact text "1" is true, so "0", "true" and an empty value all read as false.
        /// </summary>
        protected bool Flag(string name) => Value(name) == "1";

        protected void Set(string name, object value)
        {
            // Booleans go as 1 or 0 to match Flag. Other values use the invariant culture, so 2.5
            // is sent as "2.5" whatever the locale, and a char such as 'B' is sent as "B".
            string text = value is bool flag ? (flag ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
            hub.Send($"{device} SET {name} {text}");
        }

        protected void Do(string command) => hub.Send($"{device} DO {command}");
    }
}
