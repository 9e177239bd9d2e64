using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ProceduralPyrotechnics;
using UnityEngine;
using Xunit;

// The mod and the stand-in keep static state: one test at a time, each on a fresh game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProceduralPyrotechnics.Tests
{
    /// <summary>A fresh game for each test: its own root folder holding the built GameData, booted, on a Kerbin-like world.</summary>
    static class Host
    {
        public static string Root;
        public static CelestialBody Kerbin;

        /// <summary>Boots a new game with default settings (sound off unless asked) on a Kerbin-like body, ground at y = 0, 70 m above the sea.</summary>
        public static void Boot(bool sound = false, bool ground = true)
        {
            KSPHost.Reset();
            Settings.ResetToDefaults();
            Settings.Instance.EnableSound = sound;
            // Only the previous test's folder is removed, just before a new one is made, so the
            // last test's folder stays on disk.
            if (Root != null && Directory.Exists(Root)) Directory.Delete(Root, true);
            Root = Path.Combine(Path.GetTempPath(), "pp-tests-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(AppContext.BaseDirectory, "GameData"), Path.Combine(Root, "GameData"));
            KSPHost.Boot(Root);
            Kerbin = new CelestialBody();
            // The body's centre sits Radius + 70 below the origin, so the sea surface is at y =
            // -70 and the ground at y = 0 stands 70 m above it.
            Kerbin.position = new Vector3d(0, -Kerbin.Radius - 70.0, 0);
            FlightGlobals.currentMainBody = Kerbin;
            // The sun stands straight up, 1.5e10 m away, and has no atmosphere.
            Planetarium.fetch = new Planetarium { Sun = new CelestialBody { position = new Vector3d(0, 1.5e10, 0), atmosphere = false } };
            if (ground)
            {
                var g = new GameObject("Ground") { layer = 15 };
                g.AddComponent<BoxCollider>().size = new Vector3(4000f, 10f, 4000f);
                // A 10 m tall box centred at y = -5 puts its top face at y = 0, the height Stand
                // puts the parts' bottoms on.
                g.transform.position = new Vector3(0f, -5f, 0f);
            }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public static Camera Camera(Vector3 position)
        {
            var go = new GameObject("FlightCamera") { tag = "MainCamera" };
            go.transform.position = position;
            go.transform.rotation = Quaternion.LookRotation(-position);
            Camera cam = go.AddComponent<Camera>();
            go.AddComponent<FlightCamera>();
            go.AddComponent<CameraFX>();
            return cam;
        }

        /// <summary>A one-part vessel standing on the ground at (x, z).</summary>
        public static Part Stand(string part, float x, float z = 0f)
        {
            Vessel v = KSPHost.AddVessel(part, new Vector3(x, 0f, z));
            Part p = KSPHost.AddPart(v, part, new Vector3(x, 0f, z));
            // This lifts the part by half its collider height so its bottom rests on y = 0. A
            // fuelTank, 1.9 m tall, ends up centred at y = 0.95.
            p.transform.position += Vector3.up * (p.GetComponent<BoxCollider>().size.y * 0.5f);
            // Only the first vessel stood after Boot becomes the active vessel.
            if (FlightGlobals.ActiveVessel == null) FlightGlobals.ActiveVessel = v;
            return p;
        }

        /// <summary>Enters flight once the noise volume is ready, then runs frames: by default enough for the mod's start-up (warm-up blast included) to finish.</summary>
        public static void Fly(int frames = 12)
        {
            // This waits at most 500 × 20 ms = 10 s. On a timeout it enters flight anyway.
            for (int i = 0; i < 500 && !ExplosionCloud.IsAvailable; i++) Thread.Sleep(20);
            KSPHost.Frame();
            KSPHost.LoadScene(GameScenes.FLIGHT);
            Frames(frames);
        }

        public static void Frames(int n, float dt = 0.02f)
        {
            for (int i = 0; i < n; i++) KSPHost.Frame(dt);
            Assert.Empty(Engine.Errors); // an exception in a callback is logged by the engine, not thrown
        }

        /// <summary>
        /// The count is rounded up so the frames cover at least the time asked for: 1 s gives 50
        /// frames.
        /// </summary>
        public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / 0.02f));

        public static T[] Live<T>() where T : UnityEngine.Object => KSPHost.Live<T>();

        public static Transform Child(Component c, string name)
            => c.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name);

        /// <summary>Settings as the game first reads them: the next Settings.Instance loads from GameData.</summary>
        public static void ForgetSettings()
            => typeof(Settings).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }
}
