using System;
using System.IO;
using System.Linq;
using System.Net;
using Feed;
using RagePluginHook;
using Xunit;

namespace LiveScanner.Tests
{
    // Runs the plugin once, as the RAGE Plugin Hook stand-in runs it, in a temporary game folder.
    public class Game
    {
        public readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// These are taken once, at start-up, so any test can check start-up whatever ran before
        /// it.
        /// </summary>
        public readonly string StartLog, StartHud, DefaultIni;

        public Game()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Directory.CreateDirectory("Plugins");
            // With bypassOnLocal set, WebRequest calls to the loopback feed go direct, and calls
            // to any other host go to a proxy at port 9 on this machine instead of out to the
            // network.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true);
            // Synchronized, because the plugin's fiber thread and the test thread both write here;
            // all of the plugin's log lines and notifications end up in Output.
            Console.SetOut(TextWriter.Synchronized(Output));
            // StartPlugin returns once the plugin has hooked LSPDFR and frames have run, so the
            // HUD read below shows the first drawn text and the default settings file already
            // exists.
            Program.StartPlugin(typeof(EntryPoint).Assembly.Location);
            StartHud = Program.Command("hud");
            StartLog = Output.ToString();
            DefaultIni = File.ReadAllText("Plugins/LiveScanner.ini");
        }

        // What the plugin prints while the commands run.
        public string Run(params string[] commands)
        {
            // Output only grows, so the text past this mark is what these commands produced; a
            // command with no answer adds an empty line.
            int start = Output.ToString().Length;
            foreach (string command in commands)
                Console.WriteLine(Program.Command(command));
            return Output.ToString().Substring(start);
        }
    }

    public class PluginTests : IClassFixture<Game>
    {
        // The level (RMS, full scale 1) of the feed stand-in's tone as decoded, before any volume.
        private const double ToneLevel = 0.336;
        private static readonly string Tone = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tone.mp3");
        private readonly Game _game;

        public PluginTests(Game game)
        {
            _game = game;
        }

        private static void WriteIni(string text)
        {
            File.WriteAllText("Plugins/LiveScanner.ini", text);
        }

        // Starts the feed stand-in and points the settings at it.
        private static FeedServer StartFeed(int port = 0)
        {
            // Port 0 lets the system pick a free port, and Port reads back the one it chose.
            var feed = new FeedServer(port, Tone);
            WriteIni("[Stream]\nUrl=http://127.0.0.1:" + feed.Port + "/\n");
            return feed;
        }

        // The level of a channel (0 left, 1 right) in the last half second that the audio device stand-in played,
        // as a share of MaxVolume (0.5).
        private static double Level(int channel = 0)
        {
            // Files are ordered by their number rather than by name, because as text out-10 sorts
            // before out-2; the last one belongs to the device initialised most recently.
            string wav = Directory.GetFiles(".", "out-*.wav").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Substring(4))).Last();
            using (var file = new FileStream(wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // 44100 bytes of 16-bit stereo are 11025 sample pairs, half a second at 22050 Hz;
                // i steps 4 bytes per pair and starts 2 bytes in for the right channel.
                var samples = new byte[44100];
                file.Seek(-samples.Length, SeekOrigin.End);
                file.Read(samples, 0, samples.Length);
                double sum = 0;
                for (int i = channel * 2; i < samples.Length; i += 4)
                    sum += Math.Pow(BitConverter.ToInt16(samples, i) / 32768.0, 2);
                // For example, the tone at MaxVolume 0.5 plays at an RMS of 0.5 × 0.336 = 0.168,
                // which gives 1.0; a channel at an RMS of 0.0168 gives 0.1.
                return Math.Sqrt(sum / (samples.Length / 4)) / (0.5 * ToneLevel);
            }
        }

        [Fact]
        public void StartWritesDefaultIniAndTurnsScannerOn()
        {
            // The default file may use CRLF line endings; stripping \r lets the LF text match
            // either way.
            Assert.Contains("; Toggle radio on/off\nToggleKey=F1", _game.DefaultIni.Replace("\r", ""));
            Assert.Contains("[Notification] ~b~LiveScanner~w~ active. Press ~y~F1~w~ to toggle.", _game.StartLog);
            Assert.Contains("[LiveScanner] LSPDFR hooked. Entering main loop.", _game.StartLog);
            Assert.Equal("SCANNER ON colour (100, 200, 100, 220) at (0.99, 0.94)", _game.StartHud);
        }

        [Fact]
        public void SettingsAreReadAndKeptInRange()
        {
            // MaxVolume 5 comes back clamped to 1, and SilentRadius 4, which is below
            // FullVolumeRadius 10, comes back as 11; with no [Stream] section the default URL
            // stays. Going on duty again re-reads the file.
            WriteIni("[Audio]\nMaxVolume=5\nFullVolumeRadius=10\nSilentRadius=4\n[Keys]\nToggleKey=F5\n");
            Assert.Contains("Settings loaded — URL=https://broadcastify.cdnstream1.com/24051 Volume=1 FullVolR=10 SilentR=11 ToggleKey=F5",
                _game.Run("duty off", "duty on"));
            // With ToggleKey set to F5, pressing F1 leaves the scanner on and only F5 turns it
            // off. This file stays in place for later tests, so they write their own.
            Assert.Contains("SCANNER ON", _game.Run("press F1", "hud"));
            Assert.Contains("SCANNER OFF", _game.Run("press F5", "hud"));
        }

        [Fact]
        public void OffDutyDrawsNothingAndIgnoresTheKey()
        {
            // An empty file gives the defaults, which makes F1 the toggle key again.
            WriteIni("");
            string output = _game.Run("duty on", "duty off", "press F1", "hud");
            // Both toggle notifications start with this text, while the "active" notice has a
            // letter, not "~", after the same prefix.
            Assert.DoesNotContain("[Notification] ~b~LiveScanner~w~ ~", output);
            Assert.Contains("No text drawn.", output);
            output = _game.Run("duty on", "hud");
            Assert.Contains("LiveScanner~w~ active. Press ~y~F1~w~ to toggle.", output);
            Assert.Contains("SCANNER ON", output);
            using (StartFeed())
            {
                // Going on duty while on duty leaves one stream playing
                _game.Run("duty on", "duty on", "wait 1.5");
                // Records the size of every WAV written so far. Devices that have stopped no
                // longer grow, so exactly one file growing over the next second means exactly one
                // device still plays.
                var sizes = Directory.GetFiles(".", "out-*.wav").ToDictionary(file => file, file => new FileInfo(file).Length);
                _game.Run("wait 1");
                Assert.Equal(1, sizes.Count(file => new FileInfo(file.Key).Length > file.Value));
            }
        }

        [Fact]
        public void KeyPressTogglesOnceEachTime()
        {
            WriteIni("");
            // The press command holds F1 for several frames, yet only one OFF notification may
            // appear; the number of split parts minus one counts its occurrences.
            string output = _game.Run("duty off", "duty on", "press F1", "hud");
            Assert.Equal(1, output.Split(new[] { "LiveScanner~w~ ~r~OFF" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("SCANNER OFF colour (200, 80, 80, 220)", output);
            output = _game.Run("press F1", "hud");
            Assert.Contains("LiveScanner~w~ ~g~ON", output);
            Assert.Contains("SCANNER ON", output);
        }

        [Fact]
        public void FeedPlaysThroughTheAudioDevice()
        {
            using (StartFeed())
            {
                // The player goes to a spot, a class 18 vehicle is spawned right there and the
                // player enters it, so the feed should play at its full share.
                string output = _game.Run("duty off", "duty on", "goto 0 1000", "spawn 0 1000 18", "enter", "wait 2");
                Assert.Contains("[LiveScanner] HTTP connected. Reading stream...", output);
                // This is the tone file's format, as the plugin reads it from the stream's first
                // frame.
                Assert.Contains("[LiveScanner] First frame: 22050Hz, Mono, 32000bps", output);
                Assert.Contains("[LiveScanner] Stream playing.", output);
                Assert.InRange(Level(), 0.9, 1.1);
            }
        }

        [Fact]
        public void OnlyAnExistingPoliceVehicleCarriesTheRadio()
        {
            using (StartFeed())
            {
                // The two vehicles are 10 apart. Entering at 2000 takes the nearest one, the class
                // 1 vehicle, and the radio stays silent.
                _game.Run("duty off", "duty on", "spawn 2000 0 1", "spawn 2010 0 18", "goto 2000 0", "enter", "wait 1.5");
                Assert.InRange(Level(), 0, 0.01);
                // goto first leaves the current vehicle, so enter now takes the class 18 vehicle,
                // which is the nearest.
                _game.Run("goto 2010 0", "enter", "wait 1");
                Assert.InRange(Level(), 0.9, 1.1);
                // After exit the player stands at that vehicle's spot, so delete removes the class
                // 18 vehicle, and its sound must stop.
                _game.Run("exit", "delete", "wait 1");
                Assert.InRange(Level(), 0, 0.01);
            }
        }

        [Fact]
        public void VolumeFallsWithDistanceAndRisesWithAnOpenDoor()
        {
            using (StartFeed())
            {
                _game.Run("duty off", "duty on", "cam 0", "goto 3000 0", "spawn 3000 0 18", "enter", "wait 1.5");
                Assert.InRange(Level(), 0.9, 1.1);
                // Outside, 2 m away with every door shut, the feed falls to about a tenth.
                _game.Run("exit", "goto 3000 -2", "wait 1");
                Assert.InRange(Level(), 0.09, 0.11);
                // Opening door 0 fully raises the level to about a quarter, and the door stays
                // open for the steps that follow.
                _game.Run("door 0 1", "wait 1");
                Assert.InRange(Level(), 0.225, 0.275);
                // With the door still open, 14 m away gives about an eighth.
                _game.Run("goto 3000 -14", "wait 1");
                Assert.InRange(Level(), 0.11, 0.14);
                // At 30 m the feed must be silent.
                _game.Run("goto 3000 -30", "wait 1");
                Assert.InRange(Level(), 0, 0.001);
            }
        }

        [Fact]
        public void LostStreamReconnects()
        {
            // This feed is not in a using block, so the test can dispose it partway through to cut
            // the stream.
            FeedServer feed = StartFeed();
            int port = feed.Port;
            _game.Run("duty off", "duty on", "goto 4000 0", "spawn 4000 0 18", "enter", "wait 1.5");
            // Dispose stops the listener and ends the serving loop, so the plugin sees its stream
            // end.
            feed.Dispose();
            // Within 5 s only the first retry has run, and it failed; the extra 6 s below bring
            // the second retry.
            string output = _game.Run("wait 5");
            Assert.Contains("[LiveScanner] Stream ended.", output);
            Assert.Contains("[LiveScanner] Reconnecting (1/5)...", output);
            Assert.Contains("[LiveScanner] Stream error", output);
            Assert.DoesNotContain("(2/5)", output);
            Assert.Contains("[LiveScanner] Reconnecting (2/5)...", _game.Run("wait 6"));
            // The feed restarts on the same port, so the URL already in the settings still points
            // at it; the listener sets ReuseAddress so it can bind to that port again.
            using (StartFeed(port))
            {
                Assert.Contains("[LiveScanner] Stream playing.", _game.Run("wait 11"));
                Assert.InRange(Level(), 0.9, 1.1);
            }
            // After a success the attempt count starts again at 1, and with the feed gone for good
            // the attempts stop at five within the 51 s.
            output = _game.Run("wait 51");
            Assert.Contains("[LiveScanner] Reconnecting (1/5)...", output);
            Assert.Contains("[LiveScanner] Reconnecting (5/5)...", output);
            Assert.DoesNotContain("(6/5)", output);
        }

        [Fact]
        public void FeedIsPannedTowardTheVehicle()
        {
            using (StartFeed())
            {
                // Entering and then leaving puts the player where the vehicle stands; moving 2 m
                // along X then puts the vehicle on one side, and the test expects the left channel
                // to be louder with the camera at 0 and the right channel louder at 180.
                _game.Run("duty off", "duty on", "goto 5000 0", "spawn 5000 0 18", "enter", "exit", "goto 5002 0", "cam 0", "wait 1.5");
                Assert.True(Level(0) > 2 * Level(1));
                _game.Run("cam 180", "wait 1");
                Assert.True(Level(1) > 2 * Level(0));
            }
        }
    }
}
