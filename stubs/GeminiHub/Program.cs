// Stand-in for the Gemini focusing-rotator hub, a device that cannot be had here. It keeps the hub's
// state (firmware version, LED brightness, the focuser's and rotator's settings and positions, a
// temperature probe reading) and answers the link protocol on TCP 127.0.0.1:9760, and the Microchip
// announce query ("Discovery: Who is out there?") on UDP 127.0.0.1:30303 with a reply naming GEMINI.
//
// The link protocol, one ASCII request line answered by one reply line, lines ending in "\n":
//   "D GET"              -> "Name=Value;Name=Value;..."  every value of device D
//   "D SET Name Value"   -> "OK"                         Value is the rest of the line
//   "D DO COMMAND [n]"   -> "OK"                         F: MOVE n, HOME, CENTER, HALT, RESET, REBOOT
//                                                        R: MOVE n, HOME, HALT
//   a refusal            -> "ERR text"
// D is H (the hub), F (the focuser) or R (the rotator). Flags are 1 or 0; the rotator's Position
// and Target are thousandths of a degree. Moves and homing take a while, so Moving and Homing are
// seen set and then cleared; HALT stops both; the focuser's RESET restores its default settings.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GeminiHub
{
    public class Hub
    {
        private static readonly string[] readOnly = { "FirmwareVersion", "MaxPosition", "StepSize", "Temperature", "Probe", "InOutKeypad" };
        private readonly Dictionary<char, Dictionary<string, string>> settings = new Dictionary<char, Dictionary<string, string>>
        {
            ['H'] = new Dictionary<string, string> { ["FirmwareVersion"] = "4.2.0", ["LedBrightness"] = "50" },
            ['F'] = FocuserDefaults(),
            ['R'] = new Dictionary<string, string> { ["Nickname"] = "Rotator", ["MaxPosition"] = "36000", ["BacklashSteps"] = "0", ["BacklashEnabled"] = "0", ["Reversed"] = "0" },
        };
        private readonly Dictionary<char, Motor> motors = new Dictionary<char, Motor>
        {
            ['F'] = new Motor { Speed = 2000, Limit = 50000 },
            ['R'] = new Motor { Speed = 90000, Limit = 359999 },
        };
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public static void Main()
        {
            new Hub().Start(9760, 30303);
            Console.WriteLine("Gemini hub stand-in: TCP 127.0.0.1:9760, announce on UDP 127.0.0.1:30303");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves on threads of its own, so a caller in the same process that blocks the thread pool is still answered.</summary>
        public void Start(int tcpPort, int udpPort)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, tcpPort);
            listener.Start();
            UdpClient announce = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() => Serve(client));
                }
            });
            Run(() =>
            {
                byte[] reply = Encoding.ASCII.GetBytes("GEMINI\r\n");
                while (true)
                {
                    IPEndPoint sender = null;
                    if (Encoding.ASCII.GetString(announce.Receive(ref sender)).StartsWith("Discovery: Who is out there?", StringComparison.Ordinal))
                    {
                        announce.Send(reply, reply.Length, sender);
                    }
                }
            });
        }

        /// <summary>The reply to one request line.</summary>
        public string Answer(string request)
        {
            string[] words = request.Split(' ', 4);
            lock (settings)
            {
                Advance();
                if (words.Length < 2 || words[0].Length != 1 || !settings.ContainsKey(words[0][0]))
                {
                    return "ERR unknown device";
                }

                char device = words[0][0];
                Dictionary<string, string> values = settings[device];
                switch (words[1])
                {
                    case "GET":
                        IEnumerable<string> pairs = values.Select(pair => pair.Key + "=" + pair.Value);
                        if (motors.TryGetValue(device, out Motor motor))
                        {
                            pairs = pairs.Concat(motor.Values());
                        }

                        if (device == 'F')
                        {
                            pairs = pairs.Append("Temperature=12.5");
                        }

                        return string.Join(";", pairs);
                    case "SET" when words.Length == 4 && values.ContainsKey(words[2]) && !readOnly.Contains(words[2]):
                        values[words[2]] = words[3];
                        return "OK";
                    case "SET":
                        return "ERR unknown or read-only setting";
                    case "DO" when words.Length >= 3 && motors.ContainsKey(device):
                        return Do(device, motors[device], words[2], words.Length == 4 ? words[3] : null);
                    default:
                        return "ERR unknown request";
                }
            }
        }

        private string Do(char device, Motor motor, string command, string argument)
        {
            switch (command)
            {
                case "MOVE" when int.TryParse(argument, out int target) && target >= 0 && target <= motor.Limit:
                    motor.HomingLeft = 0;
                    motor.Target = target;
                    return "OK";
                case "MOVE":
                    return $"ERR the target must be 0 to {motor.Limit}";
                case "HOME":
                    motor.HomingLeft = 1.0;
                    return "OK";
                case "CENTER" when device == 'F':
                    motor.HomingLeft = 0;
                    motor.Target = motor.Limit / 2;
                    return "OK";
                case "HALT":
                case "REBOOT" when device == 'F':
                    motor.HomingLeft = 0;
                    motor.Target = motor.Position;
                    return "OK";
                case "RESET" when device == 'F':
                    settings['F'] = FocuserDefaults();
                    return "OK";
                default:
                    return "ERR unknown command";
            }
        }

        /// <summary>Moves the motors on by the time passed since the last request.</summary>
        private void Advance()
        {
            double seconds = clock.Elapsed.TotalSeconds;
            clock.Restart();
            foreach (Motor motor in motors.Values)
            {
                if (motor.HomingLeft > 0)
                {
                    motor.HomingLeft -= seconds;
                    if (motor.HomingLeft <= 0)
                    {
                        motor.Position = motor.Target = 0;
                        motor.Homed = true;
                    }
                }
                else
                {
                    double step = motor.Speed * seconds;
                    motor.Position = Math.Abs(motor.Target - motor.Position) <= step ? motor.Target : motor.Position + Math.Sign(motor.Target - motor.Position) * step;
                }
            }
        }

        private static Dictionary<string, string> FocuserDefaults()
        {
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                ["Nickname"] = "Focuser", ["MaxPosition"] = "50000", ["StepSize"] = "0.5", ["Probe"] = "1", ["InOutKeypad"] = "0",
                ["TempCompMode"] = "A", ["TempComp"] = "0", ["TempCompAtStart"] = "0", ["DeviceType"] = "A", ["BacklashSteps"] = "40", ["BacklashEnabled"] = "0",
            };
            foreach (char letter in "ABCDE")
            {
                values["TempCoeff" + letter] = "0";
            }

            return values;
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(Answer(line.Trim()));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private class Motor
        {
            public double Speed;
            public int Limit;
            public double Position;
            public double Target;
            public double HomingLeft;
            public bool Homed;

            public IEnumerable<string> Values()
            {
                yield return "Position=" + (int)Math.Round(Position);
                yield return "Target=" + (int)Target;
                yield return "Moving=" + (Position != Target ? 1 : 0);
                yield return "Homing=" + (HomingLeft > 0 ? 1 : 0);
                yield return "Homed=" + (Homed ? 1 : 0);
            }
        }
    }
}
