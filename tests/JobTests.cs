/*
 * Runs the mod end to end, one behaviour per test, through Host and KSPHost. Each test boots a
 * fresh game, places a camera and parts, and enters flight with Host.Fly. It then sets off blasts
 * by exploding parts, reporting to ExplosionManager, or calling ProceduralPyrotechnic.Create or
 * CreateTest, and steps frames while it checks live objects, settings and counters.
 * Settings.Instance is static: tests change its fields after booting, and the next Host.Boot
 * restores the defaults. Host.Frames also fails the test if the engine logged a callback
 * exception.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ProceduralPyrotechnics.Tests
{
    /// <summary>One test a job, through the mod as the host joins it.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_BootAppliesTheHarmonyPatchToTheStockExplosion()
        {
            Host.Boot();
            // The Harmony patch is expected by the first frame after boot, with no flight scene
            // loaded.
            KSPHost.Frame();
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(FXMonger), "Explode"));
            // The prefix is found by its Harmony owner id, so it is not mistaken for another mod's
            // patch.
            Assert.Contains(info.Prefixes, p => p.owner == "com.selvanix.proceduralpyrotechnics");

            // Outside flight the prefix hands the explosion back to the game.
            FXMonger.Explode(null, Vector3.zero, 1.0);
            // The call has a null first argument and no flight scene, yet the shown count reaches
            // 1, so the prefix let the stock method run.
            Assert.Equal(1, FXMonger.ExplosionsShown);
        }

        [Fact]
        public void FlightStart_WarmsTheCloudShaderAndFiresASilentWarmUpBlast_ThenTearsBothDown()
        {
            Host.Boot(sound: true);
            Host.Camera(new Vector3(0f, 50f, -400f));
            Host.Stand("fuelTank", 0f);
            Settings s = Settings.Instance;
            // Shake is switched on so the test can see the warm-up switch it off and then back on.
            s.EnableCameraShake = true;
            // Only one frame, so the warm-up cube and blast can still be caught while they exist.
            Host.Fly(frames: 1);
            System.Threading.Thread.Sleep(2000); // the pool's first boom clips finish on their threads
            // The pool's voices are taken now, so the later checks look at these same sources.
            var voices = Host.Live<AudioSource>().Where(a => a.name == "ExplosionVoice").ToArray();

            bool cube = false, blast = false;
            float shake = 0f;
            for (int i = 0; i < 400; i++) // 8 s: past the latest a shake or boom can arrive
            {
                Host.Frames(1);
                // The flags are OR-ed across frames, so a cube or blast seen in any earlier frame
                // still counts after it is gone.
                cube |= Host.Live<Transform>().Any(t => t.name == "ProceduralPyrotechnicWarmup");
                blast |= Host.Live<ProceduralPyrotechnic>().Length > 0;
                shake = Mathf.Max(shake, KSPHost.CameraShake);
                // Eleven frames into the loop, both must have appeared and already been removed,
                // with sound and shake back on.
                if (i == 10)
                {
                    Assert.True(cube && blast, "warm-up cube " + cube + ", blast " + blast);
                    Assert.DoesNotContain(Host.Live<Transform>(), t => t.name == "ProceduralPyrotechnicWarmup");
                    Assert.Empty(Host.Live<ProceduralPyrotechnic>());
                    Assert.True(s.EnableSound && s.EnableCameraShake, "the settings it switched off are back");
                }
            }
            Assert.NotEmpty(voices);
            // Every voice still holds PlayedAt at -1, the value that shows it was not played by
            // the warm-up.
            Assert.All(voices, v => Assert.Equal(-1f, v.PlayedAt));
            // The highest shake seen over the whole 8 s must stay zero.
            Assert.Equal(0f, shake);

            // A real blast in the frames before the tear-down keeps its cloud and shock front; the warm-up's go.
            Host.Boot();
            Host.Camera(new Vector3(0f, 50f, -400f));
            Part tank = Host.Stand("fuelTank", 0f);
            // With a zero merge window, the tank's blast has to appear within the single frame
            // that follows explode().
            Settings.Instance.MergeWindow = 0f;
            Host.Fly(frames: 1);
            // Waits up to 20 frames for the warm-up blast, so the tank goes off while the warm-up
            // is still alive.
            for (int i = 0; i < 20 && Host.Live<ProceduralPyrotechnic>().Length == 0; i++) Host.Frames(1);
            tank.explode();
            Host.Frames(1);
            MonoBehaviour cloud = ProceduralPyrotechnic.LastCloud;
            Shockwave front = Shockwave.Last;
            Host.Frames(2);
            // Two frames later, exactly one cloud and one shock front are left, and they are the
            // tank's, not the warm-up's.
            Assert.Same(cloud, Assert.Single(Host.Live<ExplosionCloud>()));
            Assert.Same(front, Assert.Single(Host.Live<Shockwave>()));
        }

        [Fact]
        public void PartExplodes_BlastSizedFromContents_StockHiddenUnlessDisabled()
        {
            Host.Boot();
            Host.Camera(new Vector3(0f, 50f, -400f));
            Part full = Host.Stand("fuelTank", 0f);
            Part empty = Host.Stand("fuelTank", 1000f);
            // Both resources (indices 0 and 1) are zeroed, so this tank differs from the first
            // only in its contents.
            empty.Resources[0].amount = empty.Resources[1].amount = 0;
            Host.Fly();

            full.explode();
            Host.Frames(10);
            // The cloud's x scale is read as its size.
            float fullRadius = ProceduralPyrotechnic.LastCloud.transform.localScale.x;
            empty.explode();
            Host.Frames(10);
            float emptyRadius = ProceduralPyrotechnic.LastCloud.transform.localScale.x;
            // A tank with its propellant must blow up more than twice as wide as the same tank
            // with only dry mass.
            Assert.True(fullRadius > 2f * emptyRadius, fullRadius + " vs " + emptyRadius);
            // With default settings, neither explosion reached the stock effect.
            Assert.Equal(0, FXMonger.ExplosionsShown);

            Settings.Instance.SuppressStockExplosion = false;
            Host.Stand("fuelTank", -1000f).explode();
            Host.Frames(10);
            Assert.Equal(1, FXMonger.ExplosionsShown);
            // The cloud centre is compared exactly, so any offset from where the tank stood fails.
            Assert.Equal(new Vector3(-1000f, 0.95f, 0f), ProceduralPyrotechnic.LastCloud.transform.position);

            // With the mod off, the stock effect plays (count 2) and no new blast is made.
            Settings.Instance.Enabled = false;
            int blasts = Host.Live<ProceduralPyrotechnic>().Length;
            Host.Stand("fuelTank", 2000f).explode();
            Host.Frames(10);
            Assert.Equal(2, FXMonger.ExplosionsShown);
            Assert.Equal(blasts, Host.Live<ProceduralPyrotechnic>().Length);
        }

        [Fact]
        public void ChainReaction_CloseReportsMergeAtTheirVolumeWeightedCentre_FarOnesDoNot()
        {
            Host.Boot();
            Host.Camera(new Vector3(0f, 50f, -400f));
            Host.Fly();
            Settings s = Settings.Instance;
            // Both mixes are built from a target radius, 12 m and 4 m, against the current fuel
            // blast radius.
            BlastMix big = BlastMix.FromRadius(12f, s.FuelBlastRadius), small = BlastMix.FromRadius(4f, s.FuelBlastRadius);
            Vector3 a = new Vector3(0f, 20f, 0f), b = new Vector3(6f, 20f, 0f), far = new Vector3(900f, 20f, 0f);

            ExplosionManager.Instance.Report(a, big);
            // One frame passes between the first report and the next two, so the merge has to
            // reach back to an earlier report.
            KSPHost.Frame();
            ExplosionManager.Instance.Report(b, small);
            ExplosionManager.Instance.Report(far, small);
            Host.Frames(12);

            var blasts = Host.Live<ProceduralPyrotechnic>();
            // Three reports give two blasts: a and b, 6 m apart, merge, while the one 900 m away
            // stays alone.
            Assert.Equal(2, blasts.Length);
            // The weights are the cubes of each site's radius. If those radii were 12 and 4, the
            // weights would be 1728 and 64, giving a centre x of 6·64/1792 ≈ 0.21.
            float va = Mathf.Pow(BlastSite.QuickRadius(big, a, s), 3f), vb = Mathf.Pow(BlastSite.QuickRadius(small, b, s), 3f);
            Vector3 centre = (a * va + b * vb) / (va + vb);
            Assert.Contains(blasts, x => Vector3.Distance(x.transform.position, centre) < 0.01f);
            // Exact equality: a blast that was not merged keeps the position it was reported at.
            Assert.Contains(blasts, x => x.transform.position == far);
        }

        // A big tank goes off beside a probe core and a building, with two more tanks farther out, one of them empty.
        static (Part near, Part far, Part farEmpty, DestructibleBuilding building) BigBlast(bool indestructible = false, bool noCrash = false)
        {
            Host.Boot();
            // The facility and crash-damage options are set before anything is placed, so they are
            // in force when the tank goes off.
            HighLogic.CurrentGame.Parameters.Difficulty.IndestructibleFacilities = indestructible;
            CheatOptions.NoCrashDamage = noCrash;
            Host.Camera(new Vector3(0f, 50f, -600f));
            Part tank = Host.Stand("Size3LargeTank", 0f);
            Part near = Host.Stand("probeCoreOcto", 4f);
            Part far = Host.Stand("fuelTank", 80f), farEmpty = Host.Stand("fuelTank", -80f);
            farEmpty.Resources[0].amount = farEmpty.Resources[1].amount = 0;
            farEmpty.Rigidbody.mass = farEmpty.mass + farEmpty.resourceMass; // as the game weighs it
            // Builds a building: a DestructibleBuilding whose demolition effect counts its plays,
            // with a 6×12×6 wall collider on the ground's layer.
            var b = new GameObject("Hangar");
            var building = b.AddComponent<DestructibleBuilding>();
            building.DemolitionFXPrefab = b.AddComponent<VFXSequencer>();
            var wall = new GameObject("Wall") { layer = 15 };
            wall.transform.SetParent(b.transform, false);
            wall.AddComponent<BoxCollider>().size = new Vector3(6f, 12f, 6f);
            // The centre sits 6 m up, so the 12 m wall rests on the ground, 16 m from the tank.
            b.transform.position = new Vector3(0f, 6f, 16f);
            Host.Fly();
            tank.explode();
            // Gives the blast 25 frames to spread, push, break and heat.
            Host.Frames(25);
            return (near, far, farEmpty, building);
        }

        [Fact]
        public void BlastDamage_BreaksNearPushesFarWrecksBuildingsAndHeats()
        {
            var (near, far, farEmpty, building) = BigBlast();
            // A broken probe may be destroyed outright (Unity null) or only marked dead, and
            // either one passes.
            Assert.True(near == null || near.State == PartStates.DEAD);
            Assert.True(far != null && far.State != PartStates.DEAD);
            // The far tank stands at x = 80, so being pushed away means a positive x velocity.
            Assert.True(far.Rigidbody.velocity.x > 0.1f, "pushed away: " + far.Rigidbody.velocity);
            // The same push is an impulse: the full tank, nine times the empty one's mass, flies a ninth as fast.
            Assert.Equal(9f, farEmpty.Rigidbody.velocity.magnitude / far.Rigidbody.velocity.magnitude, 2);
            Assert.True(building.IsDestroyed);
            Assert.Equal(0, building.DemolitionFXPrefab.Plays); // the stock demolition effect stays off

            // With indestructible facilities, the same blast leaves the building standing.
            Assert.False(BigBlast(indestructible: true).building.IsDestroyed);

            (near, _, _, building) = BigBlast(noCrash: true);
            // With no crash damage, neither the building nor the probe breaks, but the probe still
            // takes heat.
            Assert.False(building.IsDestroyed);
            Assert.True(near != null && near.State != PartStates.DEAD);
            Assert.True(near.SkinFlux > 0.0, "in the fire's heat zone");
        }

        [Fact]
        public void ShockFront_AndCameraShakeArrivingAtTheSpeedOfSound()
        {
            Host.Boot();
            Camera cam = Host.Camera(new Vector3(0f, 20f, -700f));
            Host.Fly();
            ProceduralPyrotechnic fx = ProceduralPyrotechnic.CreateTest(new Vector3(0f, 20f, 0f), 10f);
            Assert.NotNull(Host.Child(Shockwave.Last, "Shell"));
            // The front starts at the blast's 10 m edge and covers the remaining 690 m at 343 m/s,
            // arriving after about 2.01 s.
            float arrival = (700f - 10f) / 343f;
            float quiet = 0f, shaken = 0f;
            for (float t = 0f; t < arrival + 0.3f; t += 0.02f)
            {
                KSPHost.Frame();
                // Shake seen more than 0.05 s before that arrival counts as too early. Anything
                // from then until 0.3 s past arrival counts as arrived.
                if (t < arrival - 0.05f) quiet = Mathf.Max(quiet, KSPHost.CameraShake);
                else shaken = Mathf.Max(shaken, KSPHost.CameraShake);
            }
            Assert.Equal(0f, quiet);
            Assert.True(shaken > 0.01f, "shake " + shaken);
        }

        [Fact]
        public void Sound_PoolPlaysTheBoomAfterTheDelay_AndRebuildsOnABakedSetting()
        {
            Host.Boot(sound: true);
            // At 343 m from the blast, the boom should come about one second after the flash.
            Host.Camera(new Vector3(0f, 20f, -343f));
            Host.Fly();
            var voices = Host.Live<AudioSource>().Where(a => a.name == "ExplosionVoice").ToArray();
            // The pool holds exactly MaxConcurrentSounds voices.
            Assert.Equal(Settings.Instance.MaxConcurrentSounds, voices.Length);
            // Up to 500 rounds, each sleeping 20 ms so the clips can finish on their threads. Each
            // round spawns a 3 m blast and looks for a voice played at or after this frame's time.
            for (int i = 0; i < 500 && ExplosionSound.Instance != null; i++)
            {
                System.Threading.Thread.Sleep(20);
                KSPHost.Frame();
                float now = Time.time;
                Vector3 at = new Vector3(0f, 20f, 0f);
                ProceduralPyrotechnic.CreateTest(at, 3f);
                AudioSource boom = voices.FirstOrDefault(v => v.PlayedAt >= now);
                if (boom == null) continue;
                Assert.Equal(at, boom.transform.position);
                // The delay must lie between (343 − 3)/343 ≈ 0.991 s, less 0.01 of slack, and 1.0
                // s.
                Assert.InRange(boom.PlayedAt - now, (343f - 3f) / 343f - 0.01f, 343f / 343f);
                Assert.True(boom.clip.length > 1f);

                // Opens the settings window through the first launcher button, so the Volume
                // slider can be reached.
                ApplicationLauncher.Instance.Buttons[0].SetTrue();
                KSPHost.Slide("Volume", 2f);
                // 0.6 s lets the volume change rebuild the pool.
                Host.Seconds(0.6f);
                Assert.Equal(2f, Settings.Instance.SoundVolume);
                // Every old voice is destroyed, which Unity's == null shows.
                Assert.All(voices, v => Assert.True(v == null));
                // A new pool of the same size takes their place.
                Assert.Equal(Settings.Instance.MaxConcurrentSounds, Host.Live<AudioSource>().Count(a => a.name == "ExplosionVoice"));
                return;
            }
            Assert.Fail("the pool never played a boom");
        }

        [Fact]
        public void Looks_FollowTheOrderTheCapAndTheHeroRadius()
        {
            Host.Boot();
            Camera cam = Host.Camera(new Vector3(0f, 50f, -600f));
            Host.Fly();
            Settings s = Settings.Instance;
            Vector3 at = new Vector3(0f, 300f, 0f);

            var fx = ProceduralPyrotechnic.CreateTest(at, 5f);
            var cloud = Assert.IsType<ExplosionCloud>(ProceduralPyrotechnic.LastCloud);
            // A volumetric cloud turns on the camera's depth texture.
            Assert.True((cam.depthTextureMode & DepthTextureMode.Depth) != 0);
            KSPHost.Frame();
            // After one frame, the camera has exactly one command buffer after forward alpha, and
            // it draws the cloud mesh.
            Assert.Contains("DrawMesh ProceduralPyrotechnicCloud", cam.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single().Commands);

            // The cap: one volumetric at most; a small blast falls to particles, a hero blast still gets its volume.
            s.MaxConcurrentRaymarch = 1;
            // The first 5 m cloud is still alive and takes the single slot.
            ProceduralPyrotechnic.CreateTest(at, 5f);
            Assert.IsType<ParticleCloud>(ProceduralPyrotechnic.LastCloud);
            // A radius past RaymarchHeroRadius gets a volume even though the cap is full.
            ProceduralPyrotechnic.CreateTest(at, s.RaymarchHeroRadius + 1f);
            Assert.IsType<ExplosionCloud>(ProceduralPyrotechnic.LastCloud);
            // The cap is raised again so it does not decide the looks checked below.
            s.MaxConcurrentRaymarch = 20;

            // Each switch turned off drops to the next look: volume explosion, then raymarch, then
            // particle cloud, then no cloud at all.
            s.UseCloudExplosion = false;
            fx = ProceduralPyrotechnic.CreateTest(at, 5f);
            // Single: only this latest blast uses the volume look, since the earlier ones were
            // made with it turned on.
            Assert.Single(Host.Live<VolumeExplosion>());
            Assert.NotNull(Host.Child(fx, "Smoke"));

            s.UseVolumeExplosion = false;
            // Without RaymarchKeepParticleSmoke, a raymarched blast has no Smoke child.
            s.RaymarchKeepParticleSmoke = false;
            fx = ProceduralPyrotechnic.CreateTest(at, 5f);
            Assert.Single(Host.Live<RaymarchExplosion>());
            Assert.Null(Host.Child(fx, "Smoke"));

            s.UseRaymarch = false;
            ProceduralPyrotechnic.CreateTest(at, 5f);
            Assert.IsType<ParticleCloud>(ProceduralPyrotechnic.LastCloud);

            s.UseParticleCloud = false;
            fx = ProceduralPyrotechnic.CreateTest(at, 5f);
            Assert.Null(ProceduralPyrotechnic.LastCloud);
            Assert.NotNull(Host.Child(fx, "Fire"));
            Assert.NotNull(Host.Child(fx, "Smoke"));

            // Once every volumetric is gone, the cameras lose the depth texture they were given.
            Host.Seconds(20f);
            // Twenty seconds is 1000 frames, long enough for every cloud made above to be gone.
            Assert.Empty(Host.Live<ExplosionCloud>());
            Assert.True((cam.depthTextureMode & DepthTextureMode.Depth) == 0);
        }

        [Fact]
        public void Extras_EachThereWhenOnAndAbsentWhenOff()
        {
            Host.Boot();
            Host.Camera(new Vector3(0f, 50f, -600f));
            Host.Fly();
            // Fuel with more oxidiser than it can burn, going off just above the ground.
            var mix = new BlastMix { Fuel = 400f, Oxidizer = 900f, SootyFuel = 400f, DryMass = 2f, DryVolume = 8f, Parts = 1 };
            // Two metres over the ground, so the ground extras (scorch, fire, dust) can appear.
            Vector3 at = new Vector3(0f, 2f, 0f);

            // Uses Create with the full mix, rather than CreateTest's radius.
            var fx = ProceduralPyrotechnic.Create(at, mix);
            Assert.NotNull(fx.GetComponentsInChildren<Light>().FirstOrDefault());
            Assert.True(Host.Child(fx, "Sparks").GetComponent<ParticleSystem>().particleCount > 0);
            Assert.True(Host.Child(fx, "Debris").GetComponent<ParticleSystem>().particleCount > 0);
            // The fragment count is a static counter, not a child of the blast.
            Assert.True(Fragments.LiveCount > 0);
            Assert.Single(Host.Live<Scorch>());
            Assert.Single(Host.Live<GroundFire>());
            Assert.NotNull(Host.Child(Shockwave.Last, "ShockDust"));

            KSPHost.Reset();
            Host.Boot();
            Host.Camera(new Vector3(0f, 50f, -600f));
            Host.Fly();
            Settings s = Settings.Instance;
            // All seven extras are turned off at once, and the checks below expect each one to be
            // gone.
            s.EnableLight = s.EnableSparks = s.EnableDebris = s.EnableFragments = s.EnableScorchMarks = s.EnableGroundFires = s.EnableGroundDust = false;
            fx = ProceduralPyrotechnic.Create(at, mix);
            Assert.Null(fx.GetComponentsInChildren<Light>().FirstOrDefault());
            Assert.Null(Host.Child(fx, "Sparks"));
            Assert.Null(Host.Child(fx, "Debris"));
            Assert.Equal(0, Fragments.LiveCount);
            Assert.Empty(Host.Live<Scorch>());
            Assert.Empty(Host.Live<GroundFire>());
            Assert.Null(Host.Child(Shockwave.Last, "ShockDust"));
            Assert.NotNull(Host.Child(Shockwave.Last, "Shell")); // the shock front stays
        }

        [Fact]
        public void SettingsWindow_ButtonsTogglesSlidersSaveResetClose()
        {
            Host.Boot();
            Host.Camera(new Vector3(0f, 50f, -600f));
            Host.Stand("fuelTank", 0f);
            Host.Fly();
            ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons.Single();
            // The window's title shows among the drawn texts only once the button is on.
            Assert.DoesNotContain("Procedural Pyrotechnics", KSPHost.Texts);
            button.SetTrue();
            KSPHost.Frame();
            Assert.Contains("Procedural Pyrotechnics", KSPHost.Texts);
            KSPHost.MousePosition = new Vector2(100f, 100f); // over the window: the game's controls are locked
            KSPHost.Frame();
            // The lock is kept under this key, and the test expects it gone again after Close.
            Assert.True(InputLockManager.lockStack.ContainsKey("ProceduralPyrotechnicsGui"));

            // Each of these ten test buttons must add exactly one blast.
            string[] tests = { "Small", "Medium", "Huge", "Full tank", "Empty tank", "Big tank", "SRB", "Monoprop", "Xenon", "Ore" };
            int before = Host.Live<ProceduralPyrotechnic>().Length;
            foreach (string test in tests)
            {
                KSPHost.Click(test);
                KSPHost.Frame();
            }
            Assert.Equal(before + tests.Length, Host.Live<ProceduralPyrotechnic>().Length);

            KSPHost.Click("Sparks");
            KSPHost.Frame();
            // The Overall size slider drives ScaleMultiplier.
            KSPHost.Slide("Overall size", 2f);
            KSPHost.Frame();
            Assert.False(Settings.Instance.EnableSparks);
            Assert.Equal(2f, Settings.Instance.ScaleMultiplier);

            KSPHost.Click("Save to config");
            KSPHost.Frame();
            // Saving writes Settings.cfg into the mod's folder under this game's root.
            Assert.True(File.Exists(Path.Combine(Host.Root, "GameData/ProceduralPyrotechnics/Settings.cfg")));
            // Reset restores the defaults in memory only; the saved file keeps sparks off and size
            // 2.
            KSPHost.Click("Reset to defaults");
            KSPHost.Frame();
            Assert.True(Settings.Instance.EnableSparks);
            Assert.Equal(1f, Settings.Instance.ScaleMultiplier);

            KSPHost.Click("Close");
            KSPHost.Frame();
            // Two frames after Close, the texts, the button state and the input lock are all
            // cleared.
            KSPHost.Frame();
            Assert.Empty(KSPHost.Texts);
            Assert.False(button.IsOn);
            Assert.Empty(InputLockManager.lockStack);

            // A later game reads the saved file back.
            string root = Host.Root;
            // A new game on the same root. ForgetSettings drops the cached instance, so the next
            // read loads the saved file, not the reset values.
            KSPHost.Reset();
            KSPHost.Boot(root);
            Host.ForgetSettings();
            Assert.False(Settings.Instance.EnableSparks);
            Assert.Equal(2f, Settings.Instance.ScaleMultiplier);
        }

        [Fact]
        public void SettingsLoad_ANodeUnderGameDataOverridesTheDefaults()
        {
            Host.Boot();
            // Any .cfg under GameData with a PROCEDURAL_PYROTECHNICS node is read. Keys are
            // written in lower camel case, and numbers and booleans are parsed from text.
            File.WriteAllText(Path.Combine(Host.Root, "GameData/tweaks.cfg"),
                "PROCEDURAL_PYROTECHNICS\n{\n\tfuelBlastRadius = 12.5\n\tenableSparks = False\n\tmaxGroundFires = 3\n}\n");
            // The game is booted again on the same root, so the new file is loaded.
            KSPHost.Reset();
            KSPHost.Boot(Host.Root);
            Host.ForgetSettings();
            Settings s = Settings.Instance;
            Assert.Equal(12.5f, s.FuelBlastRadius);
            Assert.False(s.EnableSparks);
            Assert.Equal(3, s.MaxGroundFires);
            Assert.True(s.EnableLight); // untouched keys keep their defaults
        }
    }
}
