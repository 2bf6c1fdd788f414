using ASCOM.Tools;
using DalroTix;
using System.Collections.Generic;
using System.Globalization;

namespace ASCOM.DalroTix
{
    /// <summary>
    /// The hub and its controllers per instance id, shared by every driver object and the page, and
    /// the settings kept for them in the XML profile.
    /// </summary>
    public static class SharedResources
    {
        private static readonly Dictionary<int, Gemini> geminis = new Dictionary<int, Gemini>();

        public static Gemini GetGemini(int id)
        {
            lock (geminis)
            {
                if (!geminis.TryGetValue(id, out Gemini gemini))
                {
                    // Starts from the saved connection string, so an Alpaca client can connect
                    // without the page.
                    gemini = new Gemini(GetConnectionString(id));
                    geminis[id] = gemini;
                }

                return gemini;
            }
        }

        public static GeminiConnectionManager GetGeminiConnectionManager(int id) => GetGemini(id).GeminiInstance;

        public static string GetProgIDFocuser(int id) => "ASCOM.GarroNor.Focuser";

        public static string GetProgIDRotator(int id) => "ASCOM.GarroNor.Rotator";

        public static double GetTemperatureOffset(int id) => double.Parse(Profile(id).GetValue("TemperatureOffset", "0"), CultureInfo.InvariantCulture);

        public static void SetTemperatureOffset(int id, double offset) => Profile(id).WriteValue("TemperatureOffset", offset.ToString(CultureInfo.InvariantCulture));

        public static string GetTCName(int id, char letter) => Profile(id).GetValue("TCName" + letter, letter.ToString());

        public static void SetTCName(int id, char letter, string name) => Profile(id).WriteValue("TCName" + letter, name);

        /// <summary>The serial port the hub is reached through; empty when it is reached over TCP.</summary>
        public static string GetCOMPort(int id)
        {
            HubController hub = GetGeminiConnectionManager(id).HubController;
            return hub.IsSerial ? hub.Endpoint : string.Empty;
        }

        public static string GetConnectionString(int id) => Profile(id).GetValue("ConnectionString", string.Empty);

        public static void SetConnectionString(int id, string connectionString) => Profile(id).WriteValue("ConnectionString", connectionString);

        private static XMLProfile Profile(int id) => new XMLProfile(GetProgIDFocuser(id), "focuser");
    }
}
