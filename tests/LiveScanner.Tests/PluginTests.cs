using System;
using System.IO;
using System.Net;
using System.Threading;
using RagePluginHook;
using Xunit;

namespace LiveScanner.Tests
{
    // Runs the plugin once, as the RAGE Plugin Hook stand-in runs it, in a temporary game folder.
    public class Game
    {
        public readonly StringWriter Output = new StringWriter();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "LiveScanner-" + Guid.NewGuid().ToString("N"));
        public readonly string StartLog, StartHud, DefaultIni;

        public Game()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Plugins"));
            Environment.CurrentDirectory = Folder;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true);
            Console.SetOut(TextWriter.Synchronized(Output));
            Program.StartPlugin(typeof(EntryPoint).Assembly.Location);
            StartHud = Program.Command("hud");
            StartLog = Output.ToString();
            DefaultIni = File.ReadAllText("Plugins/LiveScanner.ini");
        }

        // What the plugin prints while the commands run.
        public string Run(params string[] commands)
        {
            int start = Output.ToString().Length;
            foreach (string command in commands)
                Console.WriteLine(Program.Command(command));
            return Output.ToString().Substring(start);
        }
    }

    public class PluginTests : IClassFixture<Game>
    {
        private readonly Game _game;

        public PluginTests(Game game)
        {
            _game = game;
        }

        private void WriteIni(string text)
        {
            File.WriteAllText("Plugins/LiveScanner.ini", text);
            _game.Run("duty off", "duty on");
        }

        [Fact]
        public void StartWritesDefaultIniAndTurnsScannerOn()
        {
            Assert.Contains("; Master volume 0.0 to 1.0\nMaxVolume=0.5", _game.DefaultIni.Replace("\r", ""));
            Assert.Contains("Url=https://broadcastify.cdnstream1.com/24051", _game.DefaultIni);
            Assert.Contains("ToggleKey=F1", _game.DefaultIni);
            Assert.Contains("[LiveScanner] Plugin loaded, waiting for LSPDFR...", _game.StartLog);
            Assert.Contains("[Notification] ~b~LiveScanner~w~ active. Press ~y~F1~w~ to toggle.", _game.StartLog);
            Assert.Contains("[LiveScanner] LSPDFR hooked. Entering main loop.", _game.StartLog);
            Assert.Equal("SCANNER ON colour (100, 200, 100, 220) at (0.99, 0.94)", _game.StartHud);
        }

        [Fact]
        public void SettingsAreReadAndKeptInRange()
        {
            WriteIni("[Audio]\nMaxVolume=5\nFullVolumeRadius=10\nSilentRadius=4\n[Keys]\nToggleKey=F5\n");
            Assert.Contains("Settings loaded — URL=https://broadcastify.cdnstream1.com/24051 Volume=1 FullVolR=10 SilentR=11 ToggleKey=F5",
                _game.Run("duty off", "duty on"));
            Assert.Contains("SCANNER ON", _game.Run("press F1", "hud"));
            Assert.Contains("SCANNER OFF", _game.Run("press F5", "hud"));
        }

        [Fact]
        public void OffDutyDrawsNothingAndIgnoresTheKey()
        {
            WriteIni("");
            string output = _game.Run("duty off", "press F1", "hud");
            Assert.DoesNotContain("[Notification] ~b~LiveScanner~w~ ~", output);
            Assert.Contains("No text drawn.", output);
            output = _game.Run("duty on", "hud");
            Assert.Contains("LiveScanner~w~ active. Press ~y~F1~w~ to toggle.", output);
            Assert.Contains("SCANNER ON", output);
        }

        [Fact]
        public void KeyPressTogglesOnceEachTime()
        {
            WriteIni("");
            string output = _game.Run("press F1", "hud");
            Assert.Equal(1, output.Split(new[] { "LiveScanner~w~ ~r~OFF" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("SCANNER OFF colour (200, 80, 80, 220)", output);
            output = _game.Run("press F1", "hud");
            Assert.Contains("LiveScanner~w~ ~g~ON", output);
            Assert.Contains("SCANNER ON", output);
        }
    }
}
