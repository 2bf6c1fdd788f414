namespace DalroTix
{
    /// <summary>One hub, its connection manager and the focuser and rotator on it.</summary>
    public class Gemini
    {
        public Gemini(string endpoint)
        {
            HubController hub = new HubController(endpoint);
            GeminiInstance = new GeminiConnectionManager(hub);
            FocusControllerInstance = new Focuser(hub);
            RotatorControllerInstance = new Rotator(hub);
        }

        public GeminiConnectionManager GeminiInstance { get; }

        public Focuser FocusControllerInstance { get; }

        public Rotator RotatorControllerInstance { get; }
    }
}
