/*
 * Runs the plugin's main loop. It registers an assembly resolver, waits, and subscribes to LSPDFR
 * duty changes. Then, on each game tick, it reads the toggle key, draws a status label and, while
 * the scanner is enabled, steers a RadioPlayer's volume and pan. Static fields hold the shared
 * state: the active player, the enabled and on-duty flags, the last key state and the police
 * vehicle the radio is tied to. Duty changes and the toggle key create and dispose players through
 * Shutdown, so only one player is referenced at a time. Volume and pan come from the player's
 * position relative to that vehicle, with Settings supplying the radii and the volume ceiling.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace LiveScanner
{
    public class EntryPoint
    {
        private static RadioPlayer _radio;
        private static bool _enabled;
        /// <summary>
        /// Key state from the previous tick; comparing against it makes a held key toggle only
        /// once, on the press edge.
        /// </summary>
        private static bool _prevToggleKey;
        /// <summary>
        /// Last valid class-18 vehicle the player sat in. It stays set after the player gets out,
        /// so the sound fades with distance from it, and it stays null until such a vehicle is
        /// entered.
        /// </summary>
        private static Vehicle _radioVehicle;
        /// <summary>
        /// Stays false until the duty handler runs with true; while false, the loop does nothing
        /// but yield.
        /// </summary>
        private static bool _onDuty;

        public static void Main()
        {
            // Registered before anything else so referenced assemblies can be found in the Plugins
            // folder when the runtime's own lookup fails.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            Game.LogTrivial("[LiveScanner] Plugin loaded, waiting for LSPDFR...");

            // Waits 8000 ms before touching LSPDFR's API.
            GameFiber.Sleep(8000);
            HookLSPDFR();

            Game.LogTrivial("[LiveScanner] LSPDFR hooked. Entering main loop.");

            while (true)
            {
                GameFiber.Yield();
                if (!_onDuty) continue;

                bool keyDown = Game.IsKeyDown(Settings.ToggleKey);
                // Rising edge only: a key held down for many ticks toggles once.
                if (keyDown && !_prevToggleKey)
                {
                    if (_enabled)
                    {
                        Shutdown();
                        Game.DisplayNotification("~b~LiveScanner~w~ ~r~OFF");
                    }
                    else
                    {
                        // Turning on builds a fresh player from the URL already loaded; settings
                        // are reloaded only by the on-duty handler.
                        _radio = new RadioPlayer(Settings.StreamUrl);
                        _radio.Connect();
                        _enabled = true;
                        Game.DisplayNotification("~b~LiveScanner~w~ ~g~ON");
                    }
                }
                _prevToggleKey = keyDown;

                // Drawn on every loop pass while on duty, whether the scanner is on or off.
                DrawStatusText(_enabled);

                if (_enabled && _radio != null)
                {
                    Ped player = Game.LocalPlayer.Character;
                    UpdateRadioVehicle(player);

                    // With default settings, a player 14 m from the radio vehicle with its doors
                    // closed gets 0.05 here, which MaxVolume 0.5 scales to 0.025.
                    float volume = CalculateVolume(player);
                    _radio.SetVolume(volume * Settings.MaxVolume);

                    float pan = CalculatePan(player);
                    _radio.SetPan(pan);

                    // Tick lets the player restart a dropped stream.
                    _radio.Tick();
                }
            }
        }

        /// <summary>
        /// Looks for Plugins/&lt;simple name&gt;.dll relative to the working directory; returning
        /// null leaves the load failure to the runtime.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            string path = System.IO.Path.Combine("Plugins", name + ".dll");
            if (System.IO.File.Exists(path))
                return Assembly.LoadFrom(System.IO.Path.GetFullPath(path));
            return null;
        }

        /// <summary>
        /// NoInlining keeps the reference to LSPDFR's Functions type inside this method's own
        /// compilation, so it is resolved only when the method runs, after the resolver above is in
        /// place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HookLSPDFR()
        {
            Functions.OnOnDutyStateChanged += OnDutyStateChanged;
            // Called once by hand with true, so the radio starts right after hooking without
            // waiting for an event.
            OnDutyStateChanged(true);
        }

        private static void OnDutyStateChanged(bool onDuty)
        {
            if (onDuty)
            {
                // Disposes any earlier player first, so a repeated on-duty call does not leave a
                // second stream running.
                Shutdown();
                // Loaded before the player is built because the URL and toggle key come from it.
                Settings.Load();
                _radio = new RadioPlayer(Settings.StreamUrl);
                _enabled = true;
                _radioVehicle = null;
                _prevToggleKey = false;
                _onDuty = true;
                _radio.Connect();
                Game.DisplayNotification("~b~LiveScanner~w~ active. Press ~y~" + Settings.ToggleKey + "~w~ to toggle.");
                Game.LogTrivial("[LiveScanner] On duty — radio started.");
            }
            else
            {
                // Cleared before Shutdown, so the loop stops reading keys and drawing.
                _onDuty = false;
                Shutdown();
                Game.LogTrivial("[LiveScanner] Off duty — radio stopped.");
            }
        }

        /// <summary>
        /// With no player, this only forgets the vehicle and clears the enabled flag, so it can run
        /// at any time.
        /// </summary>
        private static void Shutdown()
        {
            if (_radio != null)
            {
                _radio.Dispose();
                _radio = null;
            }
            _radioVehicle = null;
            _enabled = false;
        }

        /// <summary>
        /// Uses green-ish 100,200,100 when on and red-ish 200,80,80 when off, both with alpha 220,
        /// passed through a fixed sequence of native calls together with the label text.
        /// </summary>
        private static void DrawStatusText(bool on)
        {
            string text = on ? "SCANNER ON" : "SCANNER OFF";
            int r = on ? 100 : 200;
            int g = on ? 200 : 80;
            int b = on ? 100 : 80;

            NativeFunction.CallByHash<uint>(0x66E0276CC5F6B9DA, 0);
            NativeFunction.CallByHash<uint>(0x07C837F9A01C34C9, 0.0f, 0.28f);
            NativeFunction.CallByHash<uint>(0xBE6B23FFA53FB442, r, g, b, 220);
            NativeFunction.CallByHash<uint>(0x2513DFB0FB8400FE);
            NativeFunction.CallByHash<uint>(0x6B3C4650BC8BEE47, true);
            NativeFunction.CallByHash<uint>(0x63145D9C883A1A70, 0.0f, 0.99f);
            NativeFunction.CallByHash<uint>(0x25FBB336DF1804CB, "STRING");
            NativeFunction.CallByHash<uint>(0x6C188BE134E074AA, text);
            NativeFunction.CallByHash<uint>(0xCD015E5BB0D96A57, 0.99f, 0.94f);
        }

        private static void UpdateRadioVehicle(Ped player)
        {
            if (player.IsInAnyVehicle(false))
            {
                Vehicle playerVeh = player.CurrentVehicle;
                // Only a class-18 vehicle replaces the remembered one; getting into any other
                // vehicle leaves it unchanged.
                if (playerVeh != null && playerVeh.IsValid() && IsPoliceVehicle(playerVeh))
                    _radioVehicle = playerVeh;
            }
            // A vehicle that no longer exists is dropped, which makes both volume and pan fall to
            // 0.
            if (_radioVehicle != null && !_radioVehicle.IsValid())
                _radioVehicle = null;
        }

        private static bool IsPoliceVehicle(Vehicle veh)
        {
            return (int)NativeFunction.Natives.GET_VEHICLE_CLASS<int>(veh) == 18;
        }

        /// <summary>
        /// Returns a 0..1 factor: 1 inside the radio vehicle. Outside it, a door-dependent level
        /// (0.25 with a door open, 0.1 closed) holds out to FullVolumeRadius and then falls
        /// linearly to 0 at SilentRadius.
        /// </summary>
        private static float CalculateVolume(Ped player)
        {
            if (_radioVehicle == null || !_radioVehicle.IsValid())
                return 0f;

            if (player.IsInAnyVehicle(false) && player.CurrentVehicle == _radioVehicle)
                return 1f;

            float doorFactor = AnyDoorOpen(_radioVehicle) ? 0.25f : 0.1f;
            float distance = player.Position.DistanceTo(_radioVehicle.Position);

            if (distance <= Settings.FullVolumeRadius)
                return doorFactor;
            if (distance >= Settings.SilentRadius)
                return 0f;

            // Settings.Load keeps SilentRadius above FullVolumeRadius, so the divisor is positive.
            // With radii 3 and 25 and a distance of 14: falloff = 11 / 22 = 0.5, and closed doors
            // give 0.1 × 0.5 = 0.05.
            float falloff = (distance - Settings.FullVolumeRadius) / (Settings.SilentRadius - Settings.FullVolumeRadius);
            return doorFactor * (1f - falloff);
        }

        private static bool AnyDoorOpen(Vehicle veh)
        {
            // Checks door indices 0 through 3; any angle ratio above 0.01 counts as open.
            for (int i = 0; i < 4; i++)
            {
                float ratio = NativeFunction.Natives.GET_VEHICLE_DOOR_ANGLE_RATIO<float>(veh, i);
                if (ratio > 0.01f)
                    return true;
            }
            return false;
        }

        private static float CalculatePan(Ped player)
        {
            if (_radioVehicle == null || !_radioVehicle.IsValid())
                return 0f;

            if (player.IsInAnyVehicle(false) && player.CurrentVehicle == _radioVehicle)
                return 0f;

            float dx = _radioVehicle.Position.X - player.Position.X;
            float dy = _radioVehicle.Position.Y - player.Position.Y;
            // Heading from player to vehicle in degrees, with 0 along +Y; a vehicle due east (dx =
            // 10, dy = 0) gives Atan2(-10, 0) = -90.
            float worldAngle = (float)(Math.Atan2(-dx, dy) * (180.0 / Math.PI));

            Vector3 rot = NativeFunction.Natives.GET_GAMEPLAY_CAM_ROT<Vector3>(2);
            float camHeading = rot.Z;

            // With camera heading 0 and the vehicle due east, relative is -90 and pan = -sin(-90°)
            // = 1, which VolumeProvider plays on the right channel only.
            float relative = worldAngle - camHeading;
            while (relative > 180f) relative -= 360f;
            while (relative < -180f) relative += 360f;

            float pan = (float)-Math.Sin(relative * Math.PI / 180.0);
            return Math.Max(-1f, Math.Min(1f, pan));
        }
    }
}
