// Stand-in for the RAGE Plugin Hook program running GTA V: a small world, the loader that runs Plugins/LiveScanner.dll's
// EntryPoint.Main in a game fiber, and typed commands, one a line, that stand in for the player's actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;

namespace RagePluginHook
{
    internal static class World
    {
        internal static readonly List<Vehicle> Vehicles = new List<Vehicle>();
        internal static readonly Dictionary<Keys, int> KeysDown = new Dictionary<Keys, int>();
        internal static float CamHeading;
        internal static string Text, TextColour, FrameHud, Hud;
        internal static int Frame;

        internal static void EndFrame()
        {
            foreach (Keys key in KeysDown.Keys.ToList())
                if (--KeysDown[key] == 0) KeysDown.Remove(key);
            Hud = FrameHud;
            FrameHud = null;
            Frame++;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            StartPlugin("Plugins/LiveScanner.dll");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string answer = Command(line);
                if (answer != null) Console.WriteLine(answer);
            }
        }

        // Loads the plugin, runs its EntryPoint.Main in a game fiber and returns once it has hooked LSPDFR and drawn a frame.
        public static void StartPlugin(string path)
        {
            MethodInfo main = Assembly.LoadFrom(path).GetTypes().First(t => t.Name == "EntryPoint").GetMethod("Main");
            GameFiber.StartNew(() => main.Invoke(null, null));
            while (!Functions.IsHooked) Thread.Sleep(100);
            RunFrames(2);
        }

        // Runs one command between two frames, then lets the game run past it; returns what it prints, if anything.
        public static string Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            string answer = null;
            int frames = 2;
            try
            {
                if (words[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    return null;
                }
                lock (GameFiber.GameThread)
                {
                    Ped player = Game.LocalPlayer.Character;
                    Vehicle nearest = World.Vehicles.OrderBy(v => v.Position.DistanceTo(player.Position)).FirstOrDefault();
                    switch (words[0] + " " + words.Length)
                    {
                        case "duty 2":
                            if (words[1] != "on" && words[1] != "off") throw new FormatException();
                            Functions.SetPlayerOnDuty(words[1] == "on");
                            break;
                        case "press 2":
                            frames = 10;
                            World.KeysDown[(Keys)Enum.Parse(typeof(Keys), words[1], true)] = frames - 2;
                            break;
                        case "spawn 4":
                            World.Vehicles.Add(new Vehicle { Position = Position(words[1], words[2]), Class = int.Parse(words[3]) });
                            break;
                        case "goto 3":
                            player.CurrentVehicle = null;
                            player.Position = Position(words[1], words[2]);
                            break;
                        case "enter 1":
                            player.CurrentVehicle = nearest ?? throw new InvalidOperationException("No vehicle.");
                            break;
                        case "exit 1":
                            player.Position = player.Position;
                            player.CurrentVehicle = null;
                            break;
                        case "door 3":
                            nearest.DoorRatios[int.Parse(words[1])] = float.Parse(words[2], CultureInfo.InvariantCulture);
                            break;
                        case "delete 1":
                            nearest.Deleted = true;
                            World.Vehicles.Remove(nearest);
                            if (player.CurrentVehicle == nearest) goto case "exit 1";
                            break;
                        case "cam 2":
                            World.CamHeading = float.Parse(words[1], CultureInfo.InvariantCulture);
                            break;
                        case "hud 1":
                            return World.Hud ?? "No text drawn.";
                        default:
                            throw new FormatException();
                    }
                }
            }
            catch (Exception e)
            {
                answer = "Can't do \"" + line.Trim() + "\": " + e.Message;
            }
            RunFrames(frames);
            return answer;
        }

        private static void RunFrames(int frames)
        {
            for (int end = World.Frame + frames, i = 0; World.Frame < end && i < 100; i++)
                Thread.Sleep(10);
        }

        private static Vector3 Position(string x, string y)
        {
            return new Vector3(float.Parse(x, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture), 0f);
        }
    }
}
