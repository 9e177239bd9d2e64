/*
 * A flight-scene settings window opened and closed by a stock application launcher button. Start
 * adds the button now or when the launcher becomes ready, and the launcher's on and off callbacks
 * set _open. While _open is true, OnGUI draws the window each frame and holds an input lock
 * whenever the mouse is over it. DrawWindow writes every control's value straight back into
 * Settings.Instance, so changes apply at once. Settings that are baked into the blast sound go
 * through helpers that also raise SoundRevision. Save, reset and close buttons sit below the
 * scroll view, with a status line shown for three seconds.
 */
using System;
using UnityEngine;
using KSP.UI.Screens;

namespace ProceduralPyrotechnics
{
    // Stock-toolbar settings window (no third-party toolbar dependency).
    // Settings change as the controls move. Save writes Settings.cfg.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SettingsGui : MonoBehaviour
    {
        /// <summary>
        /// GUILayout.Window identifies a window by this id, so it must not clash with any other
        /// IMGUI window drawn in the scene.
        /// </summary>
        private const int WindowId = 1447385137;
        /// <summary>
        /// The same lock name is set in OnGUI and removed in OnFalse, OnGUI and OnDestroy, so all
        /// of them refer to one lock.
        /// </summary>
        private const string LockId = "ProceduralPyrotechnicsGui";
        private ApplicationLauncherButton _button;
        /// <summary>
        /// Static, so the icon is loaded or built once and reused by every later instance of this
        /// addon.
        /// </summary>
        private static Texture2D _icon;
        private bool _open;
        /// <summary>
        /// GUILayout.Window returns the dragged rect, and OnGUI stores it here, so the window keeps
        /// its position from frame to frame.
        /// </summary>
        private Rect _rect = new Rect(80, 80, 380, 540);
        private Vector2 _scroll;
        private string _statusMsg;
        /// <summary>
        /// Starting at -10 keeps the three-second test in DrawWindow false at first, so no empty
        /// status label shows: at time 0, 0 - (-10) = 10, which is not below 3.
        /// </summary>
        private float _statusMsgAt = -10f;

        private void Start()
        {
            // Subscribing and then checking Ready covers both cases: the launcher comes up later,
            // or it is already up. AddButton's guard stops a second button if both paths fire.
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (_button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(_button);
            _button = null;
            // Clears the lock in case the window was open with the mouse over it, so controls are
            // not left blocked.
            InputLockManager.RemoveControlLock(LockId);
        }

        private void AddButton()
        {
            // Returns if the button already exists or there is no launcher instance to add it to.
            if (_button != null || ApplicationLauncher.Instance == null) return;
            if (_icon == null) _icon = LoadIcon();
            // Only the on-true and on-false callbacks are wired; the other four are null. The
            // button appears only in the FLIGHT scene.
            _button = ApplicationLauncher.Instance.AddModApplication(
                OnTrue, OnFalse, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT, _icon);
        }

        private void OnTrue() { _open = true; }

        /// <summary>
        /// The launcher calls this when the button toggles off. Close calls it directly when no
        /// button exists.
        /// </summary>
        private void OnFalse()
        {
            _open = false;
            InputLockManager.RemoveControlLock(LockId);
        }

        private void OnGUI()
        {
            // When closed, nothing is drawn and the lock is left alone, because OnFalse already
            // removed it.
            if (!_open) return;
            GUI.skin = HighLogic.Skin;
            _rect = GUILayout.Window(WindowId, _rect, DrawWindow,
                "Procedural Pyrotechnics" );
            // Without the _open recheck, a Close click would set the lock again. Since OnGUI
            // returns early once closed, that lock would then never be removed.
            if (_open && _rect.Contains(Event.current.mousePosition)) // Close may have run inside the window
                InputLockManager.SetControlLock(ControlTypes.All, LockId);
            else
                InputLockManager.RemoveControlLock(LockId);
        }

        private void DrawWindow(int id)
        {
            Settings s = Settings.Instance;
            // The scroll view is 360 by 430 inside the 380-wide window. Everything up to
            // EndScrollView scrolls; the buttons after it stay in place.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Width(360), GUILayout.Height(430));

            GUILayout.BeginHorizontal();
            GUILayout.Label("Test blast:", GUILayout.Width(80));
            if (GUILayout.Button("Small")) TestBlast(2f);
            if (GUILayout.Button("Medium")) TestBlast(6f);
            if (GUILayout.Button("Huge")) TestBlast(18f);
            GUILayout.EndHorizontal();
            // Blasts of real parts, full or empty -- lets you weigh the visuals against
            // what actual hardware would produce.
            GUILayout.BeginHorizontal();
            // The same part at fill 1 and fill 0, so the full and empty blasts can be compared
            // side by side.
            if (GUILayout.Button("Full tank")) TestPart("fuelTank", 1f);
            if (GUILayout.Button("Empty tank")) TestPart("fuelTank", 0f);
            if (GUILayout.Button("Big tank")) TestPart("Size3LargeTank", 1f);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("SRB")) TestPart("solidBooster1-1", 1f);       // solid propellant
            if (GUILayout.Button("Monoprop")) TestPart("RCSTank1-2", 1f);
            if (GUILayout.Button("Xenon")) TestPart("xenonTank", 1f);           // xenon gas
            if (GUILayout.Button("Ore")) TestPart("LargeTank", 1f);
            GUILayout.EndHorizontal();

            GUILayout.Label("-- General --");
            // Each control returns its current state, and assigning it back every frame is how an
            // edit takes effect immediately.
            s.Enabled = Check("Mod enabled", s.Enabled);
            s.SuppressStockExplosion = Check("Hide stock 2D explosion", s.SuppressStockExplosion);

            GUILayout.Space(6);
            GUILayout.Label("-- Sound --");
            // Sound on/off, volume and voice count are read when the audio clip is baked, so a
            // change to them bumps SoundRevision and reaches the next blast.
            // (Distances and size-to-depth are plain settings.)
            Baked("Enable sound", ref s.EnableSound, s);
            BakedSlider("Volume", ref s.SoundVolume, 0, 10, s);
            s.SoundMinDistance = Slider("Full-volume range (m)", s.SoundMinDistance, 1, 200);
            s.SoundMaxDistance = Slider("Falloff distance (m)", s.SoundMaxDistance, 100, 10000);
            s.SoundMagnitudeScale = Slider("Size to depth", s.SoundMagnitudeScale, 0.1f, 1.5f);
            BakedInt("Max booms at once", ref s.MaxConcurrentSounds, 1, 64, s);

            GUILayout.Space(6);
            GUILayout.Label("-- Explosion --");
            s.UseCloudExplosion = Check("Procedural volumetric explosion", s.UseCloudExplosion);
            s.ScaleMultiplier = Slider("Overall size", s.ScaleMultiplier, 0.3f, 3f);
            s.UseFuelPhysics = Check("Size/look from the part's fuel", s.UseFuelPhysics);
            s.FuelBlastRadius = Slider("Fireball size per fuel", s.FuelBlastRadius, 2f, 25f);
            s.FireDuration = Slider("Fire duration", s.FireDuration, 0.1f, 2f);
            s.PartSizeMultiplier = Slider("Dry hardware scale", s.PartSizeMultiplier, 0.5f, 8f);
            s.MaxRadius = Slider("Max fireball radius (m)", s.MaxRadius, 10f, 80f);
            s.CloudFireBrightness = Slider("Fire brightness", s.CloudFireBrightness, 0f, 3f);
            s.CloudTimeScale = Slider("Slow motion", s.CloudTimeScale, 0.4f, 3f);
            s.CloudSmokeTime = Slider("Smoke linger", s.CloudSmokeTime, 1.5f, 10f);
            s.CloudSmokeDensity = Slider("Smoke density", s.CloudSmokeDensity, 0.1f, 3f);
            s.CloudSmokeAlbedo = Slider("Smoke brightness", s.CloudSmokeAlbedo, 0.1f, 1.2f);
            // IntSlider rounds the slider's float position, so these values move in whole steps.
            s.CloudLobes = IntSlider("Detail (lobes)", s.CloudLobes, 4, 16);
            s.CloudSteps = IntSlider("Quality (steps)", s.CloudSteps, 8, 48);
            s.MaxConcurrentRaymarch = IntSlider("Max volumetric at once", s.MaxConcurrentRaymarch, 1, 40);
            s.RaymarchHeroRadius = Slider("Hero blast radius", s.RaymarchHeroRadius, 1f, 25f);

            GUILayout.Space(6);
            GUILayout.Label("-- Older looks (fallbacks) --");
            s.UseVolumeExplosion = Check("Baked fluid-sim volume", s.UseVolumeExplosion);
            s.UseRaymarch = Check("Legacy raymarched fireball", s.UseRaymarch);
            s.UseParticleCloud = Check("Particle fallback follows the cloud model", s.UseParticleCloud);
            s.RaymarchExposure = Slider("Legacy brightness", s.RaymarchExposure, 0.2f, 3f);

            GUILayout.Space(6);
            GUILayout.Label("-- Extras --");
            s.EnableLight = Check("Light flash", s.EnableLight);
            s.LightIntensity = Slider("Light intensity", s.LightIntensity, 0f, 20f);
            s.EnableSparks = Check("Sparks", s.EnableSparks);
            s.EnableDebris = Check("Burning debris trails", s.EnableDebris);
            s.EnableGroundDust = Check("Ground dust surge", s.EnableGroundDust);
            s.EnableFragments = Check("Tumbling wreckage", s.EnableFragments);
            s.EnableScorchMarks = Check("Scorch marks", s.EnableScorchMarks);
            s.EnableGroundFires = Check("Ground fires (spilled fuel)", s.EnableGroundFires);
            s.GroundFireDuration = Slider("Ground fire duration", s.GroundFireDuration, 0.2f, 3f);
            GUILayout.Space(6);
            GUILayout.Label("-- Shockwave --");
            s.EnableShockwave = Check("Visible shock front", s.EnableShockwave);
            s.EnableCameraShake = Check("Camera shake", s.EnableCameraShake);
            s.CameraShakeScale = Slider("Shake strength", s.CameraShakeScale, 0f, 3f);
            s.SoundSpeedDelay = Check("Boom arrives at the speed of sound", s.SoundSpeedDelay);
            GUILayout.Space(6);
            GUILayout.Label("-- Blast damage (gameplay) --");
            s.EnableBlastDamage = Check("Blasts damage nearby parts", s.EnableBlastDamage);
            s.BlastDamageScale = Slider("Blast power", s.BlastDamageScale, 0f, 3f);
            s.BlastPartStrength = Slider("Part toughness", s.BlastPartStrength, 3f, 60f);
            s.BlastForceScale = Slider("Blast push", s.BlastForceScale, 0f, 5f);
            s.BlastDamagesBuildings = Check("Blasts can wreck KSC buildings", s.BlastDamagesBuildings);

            GUILayout.EndScrollView();

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save to config"))
                ShowStatus(s.Save() ? "Saved to Settings.cfg." : "Save failed (see log).");
            if (GUILayout.Button("Reset to defaults"))
            {
                // Only the values change here; the status line notes that nothing is written until
                // Save.
                Settings.ResetToDefaults();
                ShowStatus("Defaults restored -- click Save to keep them.");
            }
            if (GUILayout.Button("Close"))
            {
                // SetFalse lets the launcher flip its button and call OnFalse, so the button and
                // the window stay in step.
                if (_button != null) _button.SetFalse();
                else OnFalse();
            }
            GUILayout.EndHorizontal();
            // Unscaled time keeps the message up for three real seconds, whatever the game's time
            // scale is.
            if (Time.unscaledTime - _statusMsgAt < 3f)
                GUILayout.Label(_statusMsg);
            // Called last so the buttons above take clicks first; the rest of the window becomes a
            // drag handle.
            GUI.DragWindow();
        }

        private static void TestBlast(float radius)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // Uses the flight camera when it exists, otherwise Camera.main. Both paths need only
            // its right vector.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            if (v == null || cam == null) return;
            // Pop it beside the vessel, off to the camera's right, so it's in view.
            ProceduralPyrotechnic.CreateTest(v.CoM + cam.transform.right * (radius * 2.5f + 5f), radius);
        }

        // A test blast for a real loaded part, sized from what the part holds at the given fill,
        // placed beside the vessel off to the camera's right.
        private static void TestPart(string partName, float fill)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            // Looks the part up by its part name. If the name is not loaded, the lookup gives null
            // and the click does nothing.
            AvailablePart avail = PartLoader.getPartInfoByName(partName);
            if (v == null || cam == null || avail == null || avail.partPrefab == null) return;

            // Reads the part's prefab rather than a live part, so the blast reflects the given
            // fill, not what the vessel carries.
            BlastMix mix = PartBlast.Read(avail.partPrefab, fill);
            // The radius is used here only to set the offset; Create is given the mix itself.
            float radius = BlastSite.QuickRadius(mix, v.CoM, Settings.Instance);
            ProceduralPyrotechnic.Create(v.CoM + cam.transform.right * (radius * 2.5f + 5f), mix);
        }

        private void ShowStatus(string msg) { _statusMsg = msg; _statusMsgAt = Time.unscaledTime; }

        private static bool Check(string label, bool value)
        {
            // The leading space pads the label away from the toggle box.
            return GUILayout.Toggle(value, " " + label);
        }

        private static float Slider(string label, float value, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(160));
            float v = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(110));
            // The "0.##" format shows at most two decimals, so 1.234 displays as 1.23.
            GUILayout.Label(v.ToString("0.##"), GUILayout.Width(46));
            GUILayout.EndHorizontal();
            return v;
        }

        private static int IntSlider(string label, int value, int min, int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(160));
            // The int is passed to the slider as a float and rounded back, so it snaps to whole
            // numbers.
            int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(110)));
            GUILayout.Label(v.ToString(), GUILayout.Width(46));
            GUILayout.EndHorizontal();
            return v;
        }

        // --- baked-sound widgets: a change here matters only to the NEXT blast ---
        // The audio clip is synthesized once per blast, so these raise SoundRevision to tell the
        // cached clip to bake again. A blast already in flight keeps the sound it started with.
        // Bump only on a real change, so dragging is no costlier than before.
        private static void Baked(string label, ref bool value, Settings s)
        {
            bool now = Check(label, value);
            // Bumping only on a real change means an untouched toggle does not force the clip to
            // bake again every frame.
            if (now != value) { value = now; s.SoundRevision++; }
        }

        private static void BakedSlider(string label, ref float value, float min, float max, Settings s)
        {
            float now = Slider(label, value, min, max);
            // Mathf.Approximately stops tiny float differences from an unmoved slider from
            // counting as a change.
            if (!Mathf.Approximately(now, value)) { value = now; s.SoundRevision++; }
        }

        private static void BakedInt(string label, ref int value, int min, int max, Settings s)
        {
            int now = IntSlider(label, value, min, max);
            if (now != value) { value = now; s.SoundRevision++; }
        }

        private static Texture2D LoadIcon()
        {
            Texture2D t = GameDatabase.Instance != null
                ? GameDatabase.Instance.GetTexture("ProceduralPyrotechnics/Icons/applauncher", false) : null;
            // If no texture is found, falls back to the icon built in code.
            return t != null ? t : MakeIcon();
        }

        // Tiny fallback icon: an orange flame disc.
        private static Texture2D MakeIcon()
        {
            const int n = 38;
            Texture2D t = new Texture2D(n, n, TextureFormat.ARGB32, false);
            Color[] px = new Color[n * n];
            // c is the pixel centre, 18.5 for a 38-pixel square.
            float c = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // d is the distance from the centre, normalised so 0 is the middle and 1 is
                    // the edge of the disc. Corners go above 1.
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float a = Mathf.Clamp01(1f - d);
                    // Squaring the alpha sharpens the falloff: at d = 0.5 it is 0.5 squared, which
                    // is 0.25. Beyond d = 1 the alpha is clamped to 0, so pixels there are
                    // invisible.
                    a *= a;
                    // The colour runs from pale yellow at the centre to full orange by d ≈ 0.77,
                    // since 0.77 * 1.3 ≈ 1.
                    Color col = Color.Lerp(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.45f, 0.08f), Mathf.Clamp01(d * 1.3f));
                    px[y * n + x] = new Color(col.r, col.g, col.b, a);
                }
            t.SetPixels(px);
            // Apply uploads the pixels set by SetPixels; without it the texture would not show
            // them.
            t.Apply();
            return t;
        }
    }
}
