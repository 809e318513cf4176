/*
 * Holds the plugin settings read from Plugins/LiveScanner.ini, writing a default file first when
 * none exists. Load reads the stream URL, volume ceiling, two distance radii and toggle key, using
 * built-in defaults for missing entries. It then clamps the values into the ranges the volume math
 * in EntryPoint relies on.
 */
using System.Windows.Forms;
using Rage;

namespace LiveScanner
{
    internal static class Settings
    {
        private const string IniPath = "Plugins/LiveScanner.ini";

        public static string StreamUrl { get; private set; }
        public static float MaxVolume { get; private set; }
        public static float FullVolumeRadius { get; private set; }
        public static float SilentRadius { get; private set; }
        public static Keys ToggleKey { get; private set; }

        private const string DefaultStreamUrl = "https://broadcastify.cdnstream1.com/24051";
        private const float DefaultMaxVolume = 0.5f;
        private const float DefaultFullVolumeRadius = 3f;
        private const float DefaultSilentRadius = 25f;
        private const Keys DefaultToggleKey = Keys.F1;

        public static void Load()
        {
            var ini = new InitializationFile(IniPath);

            // The file is opened again after the defaults are written, so the reads come from the
            // new file.
            if (!System.IO.File.Exists(IniPath))
            {
                CreateDefaultIni();
                ini = new InitializationFile(IniPath);
            }

            StreamUrl = ini.ReadString("Stream", "Url", DefaultStreamUrl);
            MaxVolume = ini.ReadSingle("Audio", "MaxVolume", DefaultMaxVolume);
            FullVolumeRadius = ini.ReadSingle("Audio", "FullVolumeRadius", DefaultFullVolumeRadius);
            SilentRadius = ini.ReadSingle("Audio", "SilentRadius", DefaultSilentRadius);
            ToggleKey = ini.ReadEnum<Keys>("Keys", "ToggleKey", DefaultToggleKey);

            // MaxVolume stays within 0..1, FullVolumeRadius is not negative, and SilentRadius is
            // kept above it. For example, radii 10 and 5 become 10 and 11, which keeps the falloff
            // divisor positive.
            if (MaxVolume < 0f) MaxVolume = 0f;
            if (MaxVolume > 1f) MaxVolume = 1f;
            if (FullVolumeRadius < 0f) FullVolumeRadius = 0f;
            if (SilentRadius <= FullVolumeRadius) SilentRadius = FullVolumeRadius + 1f;

            Game.LogTrivial("[LiveScanner] Settings loaded — URL=" + StreamUrl +
                " Volume=" + MaxVolume + " FullVolR=" + FullVolumeRadius +
                " SilentR=" + SilentRadius + " ToggleKey=" + ToggleKey);
        }

        private static void CreateDefaultIni()
        {
            // Writes the same constants used as fallbacks, each under an explanatory comment, so a
            // fresh file loads the built-in defaults.
            string content = @"[Stream]
; Broadcastify direct stream URL
; To find yours: open feed page in Chrome, F12 > Network tab, click play, look for the audio stream URL
Url=" + DefaultStreamUrl + @"

[Audio]
; Master volume 0.0 to 1.0
MaxVolume=" + DefaultMaxVolume + @"
; Distance (meters) from vehicle where volume stays at 100%
FullVolumeRadius=" + DefaultFullVolumeRadius + @"
; Distance (meters) where radio goes completely silent
SilentRadius=" + DefaultSilentRadius + @"

[Keys]
; Toggle radio on/off
ToggleKey=" + DefaultToggleKey + @"
";
            // The path is relative, so the file is written under the process's working directory.
            System.IO.File.WriteAllText(IniPath, content);
            Game.LogTrivial("[LiveScanner] Created default INI at Plugins/LiveScanner.ini");
        }
    }
}
