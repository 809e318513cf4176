// Stand-in for RAGE Plugin Hook's API over GTA V: only the members LiveScanner calls, answered from the small world in Program.cs.
using System;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RagePluginHook;

namespace Rage
{
    public static class Game
    {
        public static Player LocalPlayer { get; } = new Player();

        /// <summary>
        /// Only printed to standard output here; RAGE Plugin Hook also writes the text to its log
        /// file.
        /// </summary>
        public static void LogTrivial(string text)
        {
            Console.WriteLine(text);
        }

        public static void DisplayNotification(string text)
        {
            Console.WriteLine("[Notification] " + text);
        }

        public static bool IsKeyDown(Keys key)
        {
            return World.KeysDown.ContainsKey(key);
        }
    }

    // Game fibers take turns on the game thread: a fiber holds it from one yield to the next, a frame of about 16 ms.
    public static class GameFiber
    {
        internal static readonly object GameThread = new object();

        internal static void StartNew(Action action)
        {
            new Thread(() => { Monitor.Enter(GameThread); action(); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each yield ends a frame and sleeps a fixed 16 ms here, whereas in the game a frame lasts
        /// as long as the game takes to render it.
        /// </summary>
        public static void Yield()
        {
            World.EndFrame();
            Monitor.Exit(GameThread);
            Thread.Sleep(16);
            Monitor.Enter(GameThread);
        }

        public static void Sleep(int duration)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(duration);
            do Yield(); while (DateTime.UtcNow < until);
        }
    }

    public class Player
    {
        public Ped Character { get; } = new Ped();
    }

    public class Ped
    {
        private Vector3 _position;

        public Vehicle CurrentVehicle { get; internal set; }

        public Vector3 Position
        {
            get { return CurrentVehicle != null ? CurrentVehicle.Position : _position; }
            internal set { _position = value; }
        }

        /// <summary>
        /// atGetIn is ignored, so a ped counts only once it is inside a vehicle; in RAGE Plugin
        /// Hook, passing true also counts a ped that is getting in.
        /// </summary>
        public bool IsInAnyVehicle(bool atGetIn)
        {
            return CurrentVehicle != null;
        }
    }

    public class Vehicle
    {
        internal int Class;
        internal bool Deleted;
        internal readonly float[] DoorRatios = new float[4];

        public Vector3 Position { get; internal set; }

        public bool IsValid()
        {
            return !Deleted;
        }
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float DistanceTo(Vector3 other)
        {
            return (float)Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
        }
    }

    public class InitializationFile
    {
        private readonly string _path;

        public InitializationFile(string path)
        {
            _path = path;
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            string current = null;
            foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                    current = text.Substring(1, text.Length - 2).Trim();
                else if (equals > 0 && !text.StartsWith(";")
                    && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(text.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return text.Substring(equals + 1).Trim();
            }
            return defaultValue;
        }

        public float ReadSingle(string section, string key, float defaultValue)
        {
            float value;
            return float.TryParse(ReadString(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public T ReadEnum<T>(string section, string key, T defaultValue) where T : struct
        {
            T value;
            return Enum.TryParse(ReadString(section, key, null), true, out value) ? value : defaultValue;
        }
    }
}

namespace Rage.Native
{
    public struct NativeArgument
    {
        internal object Value;

        public static implicit operator NativeArgument(int value)
        {
            return new NativeArgument { Value = value };
        }

        public static implicit operator NativeArgument(float value)
        {
            return new NativeArgument { Value = value };
        }

        public static implicit operator NativeArgument(bool value)
        {
            return new NativeArgument { Value = value };
        }

        public static implicit operator NativeArgument(string value)
        {
            return new NativeArgument { Value = value };
        }
    }

    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NamedNatives();

        // The text natives draw what World.Hud shows; those that only set font, scale, outline, wrap or justification do nothing.
        public static T CallByHash<T>(ulong hash, params NativeArgument[] arguments)
        {
            object[] args = arguments.Select(a => a.Value).ToArray();
            if (hash == 0xBE6B23FFA53FB442) // SET_TEXT_COLOUR
                World.TextColour = string.Join(", ", args);
            else if (hash == 0x6C188BE134E074AA) // ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME
                World.Text = (string)args[0];
            else if (hash == 0xCD015E5BB0D96A57) // END_TEXT_COMMAND_DISPLAY_TEXT
                World.FrameHud = string.Format(CultureInfo.InvariantCulture, "{0} colour ({1}) at ({2}, {3})", World.Text, World.TextColour, args[0], args[1]);
            return default(T);
        }

        private class NamedNatives : DynamicObject
        {
            /// <summary>
            /// Only these three natives are answered here, and any other name fails to bind and
            /// throws, whereas RAGE Plugin Hook can call any game native by name.
            /// </summary>
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                switch (binder.Name)
                {
                    case "GET_VEHICLE_CLASS":
                        result = ((Vehicle)args[0]).Class;
                        return true;
                    case "GET_VEHICLE_DOOR_ANGLE_RATIO":
                        result = ((Vehicle)args[0]).DoorRatios[(int)args[1]];
                        return true;
                    case "GET_GAMEPLAY_CAM_ROT":
                        result = new Vector3(0f, 0f, World.CamHeading);
                        return true;
                }
                result = null;
                return false;
            }
        }
    }
}
