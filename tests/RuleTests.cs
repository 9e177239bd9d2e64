/*
 * Checks the rules the mod is built on by calling them directly with fixed numbers. These rules
 * cover blast size and TNT weight, pressure falloff, colour profiles, lobe motion, resource
 * reading, sound synthesis, noise tiling and the effect budget. Most tests need no flight scene.
 * The last two boot a game through Host, because sensing the site and spawning ground fires read
 * the ground collider, the main body and Settings.Instance.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProceduralPyrotechnics.Tests
{
    /// <summary>The rules the jobs rest on, related cases grouped.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Sea-level air pressure in kilopascals, passed where Overpressure and Impulse take the
        /// ambient pressure.
        /// </summary>
        const float SeaLevel = 101.325f;

        [Fact]
        public void BlastMix_RadiusTntAndBlastFalloff()
        {
            // Radius follows the cube root of the burning mass: eight times the propellant, twice the radius.
            BlastMix tonne = BlastMix.FromRadius(9f, 9f), eight = BlastMix.FromRadius(18f, 9f);
            float r1 = tonne.Radius(true, 1f, 9f, 1f), r8 = eight.Radius(true, 1f, 9f, 1f);
            // A mix built for 9 m, read back with the same 9 reference, gives a radius within 0.05
            // of 9.
            Assert.InRange(r1, 9f, 9.05f);
            Assert.InRange(r8 / r1, 1.99f, 2.01f);

            // Premixed propellant counts 4 % as TNT; lone fuel burns (at 1 %) only in oxygen air.
            Assert.Equal(40f, new BlastMix { Fuel = 1000f / 2.22f, Oxidizer = 1220f / 2.22f }.TntEquivalent(false, 0f, 1f), 2);
            var fuelOnly = new BlastMix { Fuel = 1000f };
            // 1000 of fuel alone at 1 % gives 10.
            Assert.Equal(10f, fuelOnly.TntEquivalent(true, 1f, 1f), 3);
            Assert.Equal(0f, fuelOnly.TntEquivalent(false, 1f, 1f));
            // Vapour left unburnt is larger when the fuel cannot burn.
            Assert.True(fuelOnly.VapourMass(false, 0f) > fuelOnly.VapourMass(true, 1f));

            // Overpressure and impulse fall with distance and with thin air; no charge, no blast.
            Assert.True(BlastMix.Overpressure(5f, 100f, SeaLevel) > BlastMix.Overpressure(20f, 100f, SeaLevel));
            // The same charge and distance give less overpressure at 5 than at sea-level pressure.
            Assert.True(BlastMix.Overpressure(20f, 100f, SeaLevel) > BlastMix.Overpressure(20f, 100f, 5f));
            Assert.True(BlastMix.Impulse(10f, 100f, SeaLevel) > BlastMix.Impulse(40f, 100f, SeaLevel));
            Assert.True(BlastMix.Impulse(20f, 100f, SeaLevel) > BlastMix.Impulse(20f, 100f, 5f));
            // A zero charge gives exactly zero, not a small value.
            Assert.Equal(0f, BlastMix.Overpressure(10f, 0f, SeaLevel));
        }

        [Fact]
        public void BlastMix_ProfileColourFollowsThePropellant()
        {
            // Every argument but the mix is fixed, so only the propellant changes the look.
            BlastProfile Look(BlastMix m) => m.Profile(true, 1f, 9f, 1.6f, 0.5f, 1f);
            // Three mixes share 450 fuel and 550 oxidiser and differ in one added class. The solid
            // mix has only solid propellant.
            BlastProfile sooty = Look(new BlastMix { Fuel = 450f, SootyFuel = 450f, Oxidizer = 550f, DryMass = 0.1f });
            BlastProfile hydrogen = Look(new BlastMix { Fuel = 450f, Hydrogen = 450f, Oxidizer = 550f, DryMass = 0.1f });
            BlastProfile nox = Look(new BlastMix { Fuel = 450f, Hypergolic = 1000f, Oxidizer = 550f, DryMass = 0.1f });
            BlastProfile solid = Look(new BlastMix { Solid = 1000f, DryMass = 0.1f });

            Assert.True(hydrogen.SmokeG > 1.3f * sooty.SmokeG, "hydrogen burns bright");
            // Sooty fuel must give FlameClear of exactly zero.
            Assert.True(hydrogen.FlameClear > 0.5f && sooty.FlameClear == 0f);
            Assert.True(sooty.Soot > solid.Soot && solid.SmokeR > sooty.SmokeR, "solids leave a pale fume");
            // Compares the red-to-blue smoke ratios, not the raw channels.
            Assert.True(nox.SmokeR / nox.SmokeB > 1.5f * sooty.SmokeR / sooty.SmokeB, "NOx is orange-brown");
            Assert.True(solid.Debris > sooty.Debris);
        }

        [Fact]
        public void BlastModel_GroundCapsTheLobes_VacuumCoastsAirRises()
        {
            // Each lobe takes four floats in pos: the test reads index 1 as its height and index 3
            // as its radius. lo and hi hold three values each.
            float[] pos = new float[64], state = new float[64], rest = new float[64], lo = new float[3], hi = new float[3];
            // Only the third and fourth arguments differ between the models: 1 and 0.5 here, 0 and
            // 0 for vacuum, 1 and 0 for air.
            var grounded = new BlastModel(7, 12, 1f, 0.5f, 9f);
            for (float t = 0f; t < 4f; t += 0.25f)
            {
                grounded.Evaluate(t, pos, state, rest, lo, hi);
                for (int i = 0; i < grounded.Count; i++)
                    Assert.True(pos[i * 4 + 1] >= -0.5f + pos[i * 4 + 3] * 0.55f - 1e-4f, "lobe " + i + " under the ground at t=" + t);
                // The lower y bound must stay at or above −1.5.
                Assert.True(lo[1] >= -1.5f);
            }

            (float radius, float height) At(BlastModel m, float t)
            {
                m.Evaluate(t, pos, state, rest, lo, hi);
                var lobes = Enumerable.Range(0, m.Count);
                // Returns the lobes' mean radius and mean height at time t.
                return (lobes.Average(i => pos[i * 4 + 3]), lobes.Average(i => pos[i * 4 + 1]));
            }
            var vacuum = new BlastModel(7, 12, 0f, 0f, 9f);
            var air = new BlastModel(7, 12, 1f, 0f, 9f);
            Assert.True(At(vacuum, 2f).radius > 2f * At(air, 2f).radius, "nothing holds it back in vacuum");
            Assert.True(At(air, 2f).height > At(vacuum, 2f).height + 0.5f, "hot gas rises in air");
            Assert.True(vacuum.EndTime < air.EndTime);
        }

        [Fact]
        public void PartBlast_ClassifiesKnownAndUnknownResources_AtTheirFill()
        {
            // Only a Part is needed here: no boot, no scene.
            KSPHost.Reset();
            Part p = new GameObject("part").AddComponent<Part>();
            p.mass = 0.1f;
            p.Resources.Add("LiquidFuel", 100, 200);  // 500 kg of 1000
            p.Resources.Add("Oxidizer", 100, 100);
            p.Resources.Add("LqdHydrogen", 100, 100);
            p.Resources.Add("XenonGas", 1000, 1000);  // 100 kg
            p.Resources.Add("Ore", 10, 10);
            p.Resources.Add("ElectricCharge", 50, 50);
            p.Resources.Add("IntakeAir", 10, 10);
            p.Resources.Add("SuperOxidant", 10, 10);  // unknown: by name
            p.Resources.Add("MysteryFuel", 10, 10);
            p.Resources.Add("Unobtainium", 10, 10);

            BlastMix now = PartBlast.Read(p);
            // 1050 is 500 of LiquidFuel plus 500 of hydrogen plus 50 from the remaining fuel.
            // SootyFuel's 550 leaves out the hydrogen.
            Assert.Equal(1050f, now.Fuel, 1);
            Assert.Equal(550f, now.SootyFuel, 1);
            Assert.Equal(500f, now.Hydrogen, 1);
            // The 50 above 500 must come from one of the remaining resources, since Oxidizer is
            // the only other one held at 500.
            Assert.Equal(550f, now.Oxidizer, 1);
            Assert.Equal(100f, now.Gas, 1);
            Assert.Equal(100f, now.Dust, 1);
            Assert.Equal(50f, now.Charge, 3);
            Assert.Equal(0.15f, now.DryMass, 4);

            // With a fill of 1, LiquidFuel counts at its full 200 units, 1000 kg, so the total
            // becomes 1000 + 500 + 50 = 1550.
            Assert.Equal(1550f, PartBlast.Read(p, 1f).Fuel, 1);
            Assert.Equal(0f, PartBlast.Read(p, 0f).Fuel);
            // A null part still reads, with a DryMass of 0.1.
            Assert.Equal(0.1f, PartBlast.Read(null).DryMass);
        }

        [Fact]
        public void ExplosionSynth_LengthPeakSeedAndSeamlessFireLoop()
        {
            // A size of 0.3 should last about 1.8 s and a size of 4 about 5.6 s, with 8 % of slack
            // below and 10 % above.
            float[] small = ExplosionSynth.Synthesize(0.3f, 42, 22050, 1), big = ExplosionSynth.Synthesize(4f, 42, 22050, 1);
            Assert.InRange(small.Length / 22050f, 1.8f * 0.92f, 1.8f * 1.1f);
            Assert.InRange(big.Length / 22050f, 5.6f * 0.92f, 5.6f * 1.1f);
            // The peak must reach 0.5 but not pass 0.92.
            Assert.InRange(small.Max(Math.Abs), 0.5f, 0.9201f);
            // The same seed gives the same samples, and a new seed gives different ones.
            Assert.Equal(small, ExplosionSynth.Synthesize(0.3f, 42, 22050, 1));
            Assert.NotEqual(small, ExplosionSynth.Synthesize(0.3f, 43, 22050, 1));
            // Two channels double the sample count.
            Assert.Equal(2 * small.Length, ExplosionSynth.Synthesize(0.3f, 42, 22050, 2).Length);

            float[] loop = ExplosionSynth.FireLoop(22050, 2f, 5);
            // 2 s at 22050 Hz is 44100 samples.
            Assert.Equal(44100, loop.Length);
            Assert.Equal(0.8f, loop.Max(Math.Abs), 3);
            float meanStep = Enumerable.Range(1, loop.Length - 1).Average(i => Math.Abs(loop[i] - loop[i - 1]));
            // The jump from the last sample back to the first must stay under five mean steps, or
            // the loop clicks.
            Assert.True(Math.Abs(loop[0] - loop[loop.Length - 1]) < 5f * meanStep, "the loop point jumps");
        }

        [Fact]
        public void NoiseVolume_TilesOnEveryAxis_SameBytesForTheSameSeed()
        {
            const int n = 16;
            byte[] v = NoiseVolume.Generate(n, 3);
            // Four bytes for each of the 16³ cells.
            Assert.Equal(n * n * n * 4, v.Length);
            Assert.Equal(v, NoiseVolume.Generate(n, 3));
            Assert.NotEqual(v, NoiseVolume.Generate(n, 4));

            // x changes fastest, then y, then z, with four channels per cell.
            int At(int x, int y, int z, int c) => v[((z * n + y) * n + x) * 4 + c];
            for (int c = 0; c < 4; c++)
            {
                // Each channel must span more than 60 of its 0–255 range.
                Assert.True(Enumerable.Range(0, n * n * n).Select(i => v[i * 4 + c]).Max() - Enumerable.Range(0, n * n * n).Select(i => v[i * 4 + c]).Min() > 60, "channel " + c + " is flat");
                // The three mappings put i on the x, y and z axis in turn, while a and b sweep the
                // other two.
                foreach (var axis in new Func<int, int, int, (int, int, int)>[] { (i, a, b) => (i, a, b), (i, a, b) => (a, i, b), (i, a, b) => (a, b, i) })
                {
                    // The mean absolute difference between slices i and j, over all n·n cells of a
                    // slice.
                    double Step(int i, int j) => Enumerable.Range(0, n * n).Average(k =>
                    {
                        var (x0, y0, z0) = axis(i, k % n, k / n);
                        var (x1, y1, z1) = axis(j, k % n, k / n);
                        return Math.Abs(At(x0, y0, z0, c) - At(x1, y1, z1, c));
                    });
                    double inside = Enumerable.Range(0, n - 1).Average(i => Step(i, i + 1));
                    // Going from slice 15 back to 0 must not step more than twice the mean inner
                    // step plus 1.
                    Assert.True(Step(n - 1, 0) < 2.0 * inside + 1.0, "channel " + c + " seams: " + Step(n - 1, 0) + " vs " + inside);
                }
            }
        }

        [Fact]
        public void FxBudget_CapsTheLightsAndDimsFlashesInTheSameMoment()
        {
            // Ten releases first put the static light count in a known state before it is counted.
            for (int i = 0; i < 10; i++) FxBudget.ReleaseLight();
            for (int i = 0; i < 5; i++) Assert.True(FxBudget.TakeLight());
            // Five lights are granted and the sixth is refused until one is released.
            Assert.False(FxBudget.TakeLight());
            FxBudget.ReleaseLight();
            Assert.True(FxBudget.TakeLight());
            // Hands back the five lights taken, leaving the budget as it was found.
            for (int i = 0; i < 5; i++) FxBudget.ReleaseLight();

            // A 10 s frame lets any earlier flash fade, so the first one now is at full strength.
            KSPHost.Frame(10f);
            float first = FxBudget.Flash(), second = FxBudget.Flash();
            Assert.Equal(1f, first, 2);
            // A second flash in the same moment is dimmed below 70 % of the first.
            Assert.True(second < 0.7f * first);
        }

        [Fact]
        public void BlastSite_SensesGroundSeaAirAndOxygen()
        {
            Host.Boot();
            Settings s = Settings.Instance;
            BlastMix mix = BlastMix.FromRadius(5f, 9f);
            BlastSite land = BlastSite.Sense(new Vector3(0f, 10f, 0f), mix, s);
            // The ground collider's top is at y = 0, so a blast 10 m up finds it 10 m below.
            Assert.Equal(10f, land.GroundDist, 2);
            Assert.Equal(0f, land.GroundPoint.y, 3);
            Assert.False(land.GroundIsWater);
            Assert.True(land.Oxygen && land.Atmosphere > 0.9f);

            // With no ground collider, the sea surface lies 70 m below the origin, so a blast at
            // −60 is 10 m above it.
            Host.Boot(ground: false);
            BlastSite sea = BlastSite.Sense(new Vector3(0f, -60f, 0f), mix, s);
            Assert.True(sea.GroundIsWater);
            Assert.Equal(10f, sea.GroundDist, 1);
            Assert.Equal(-70f, sea.GroundPoint.y, 1);
            // −1 means nothing was found below a blast 500 m up.
            Assert.Equal(-1f, BlastSite.Sense(new Vector3(0f, 500f, 0f), mix, s).GroundDist);

            Host.Kerbin.atmosphereContainsOxygen = false;
            BlastSite noOxygen = BlastSite.Sense(new Vector3(0f, 500f, 0f), mix, s);
            Assert.False(noOxygen.Oxygen);
            // Oxygen is gone, but the atmosphere is still counted.
            Assert.True(noOxygen.Atmosphere > 0.9f);
            Host.Kerbin.atmosphere = false;
            BlastSite vacuum = BlastSite.Sense(new Vector3(0f, 500f, 0f), mix, s);
            Assert.Equal(0f, vacuum.Atmosphere);
            Assert.Equal(0f, vacuum.Pressure);
            // Vacuum must not make the blast larger than the oxygen-free air does.
            Assert.True(vacuum.Radius < noOxygen.Radius + 1e-3f);
        }

        [Fact]
        public void GroundFire_BurnsCracklesHeatsAndGoesOut_CappedAndNeverOnWaterTooHighOrWithoutOxygen()
        {
            Host.Boot();
            Host.Camera(new Vector3(0f, 50f, -600f));
            // The probe stands 1.5 m from the fire so it sits in the heat above it.
            Part probe = Host.Stand("probeCoreOcto", 1.5f);
            Host.Fly();
            Settings s = Settings.Instance;
            s.EnableSound = true;
            // A short duration so the fire goes out within the 30 s below.
            s.GroundFireDuration = 0.2f;
            var mix = new BlastMix { Fuel = 400f, Oxidizer = 900f, SootyFuel = 400f, DryMass = 2f, DryVolume = 8f, Parts = 1 };
            BlastSite site = BlastSite.Sense(new Vector3(0f, 2f, 0f), mix, s);

            GroundFire.Spawn(site);
            GroundFire fire = Assert.Single(Host.Live<GroundFire>());
            AudioSource crackle = fire.GetComponent<AudioSource>();
            Assert.True(crackle.loop && crackle.isPlaying);
            s.EnableSound = false;
            Host.Frames(10);
            // Turning sound off during the fire stops its crackle.
            Assert.False(crackle.isPlaying);
            Assert.True(fire.GetComponent<ParticleSystem>().Emitted > 0);
            Assert.True(probe.SkinFlux > 0.0, "the air over the fire is hot");
            // 30 s is 1500 frames.
            Host.Seconds(30f);
            Assert.True(fire == null, "the fire goes out");

            for (int i = 0; i < 9; i++) GroundFire.Spawn(site);
            GroundFire first = Host.Live<GroundFire>().First();
            // Spawning one more past the cap removes the oldest fire still alive.
            GroundFire.Spawn(site);
            KSPHost.Frame();
            Assert.True(first == null);
            Assert.Equal(s.MaxGroundFires, Host.Live<GroundFire>().Length);

            // A fresh boot brings back the oxygen and the ground.
            Host.Boot();
            // 1.5 times the blast radius above the ground counts as too high.
            GroundFire.Spawn(BlastSite.Sense(new Vector3(0f, 1.5f * site.Radius, 0f), mix, Settings.Instance)); // too high
            Host.Kerbin.atmosphereContainsOxygen = false;
            GroundFire.Spawn(BlastSite.Sense(site.Position, mix, Settings.Instance));
            Assert.Empty(Host.Live<GroundFire>());
            Host.Boot(ground: false);
            // Two metres above the sea surface at −70.
            GroundFire.Spawn(BlastSite.Sense(new Vector3(0f, -68f, 0f), mix, Settings.Instance)); // over the sea
            Assert.Empty(Host.Live<GroundFire>());
        }
    }
}
