// Does the host's part and no more: boots the stand-in KSP with the mod in its GameData, builds a small
// flight scene, blows up a fuel tank the way the game does and prints what came of it, read from the scene.
using System;
using System.Linq;
using ProceduralPyrotechnics;
using UnityEngine;

static class Program
{
    static void Main()
    {
        KSPHost.Boot(AppContext.BaseDirectory);

        // A Kerbin-like body: air with oxygen and an ocean; the launch site stands 70 m above the sea.
        var kerbin = new CelestialBody();
        // The body's centre sits one radius plus 70 m below the origin, so the sea surface lies at
        // y = -70 and the scene origin is 70 m up.
        kerbin.position = new Vector3d(0, -kerbin.Radius - 70.0, 0);
        FlightGlobals.currentMainBody = kerbin;
        Planetarium.fetch = new Planetarium { Sun = new CelestialBody { bodyName = "Sun", position = new Vector3d(4e9, 1.2e10, 2e9), atmosphere = false } };

        // Layer 15 is the only layer the building-damage overlap query searches, so ground and
        // tower colliders must be on it.
        var ground = new GameObject("Ground") { layer = 15 };
        ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 10f, 4000f);
        ground.transform.position = new Vector3(0f, -5f, 0f);

        Vessel vessel = KSPHost.AddVessel("Test Rocket", Vector3.zero);
        Part tank = KSPHost.AddPart(vessel, "fuelTank", new Vector3(0f, 0.95f, 0f));
        Part srb = KSPHost.AddPart(vessel, "solidBooster1-1", new Vector3(2.5f, 2.7f, 0f));
        Part probe = KSPHost.AddPart(vessel, "probeCoreOcto", new Vector3(0f, 2.05f, 0f));
        FlightGlobals.ActiveVessel = vessel;
        Part[] parts = { tank, srb, probe };

        var building = new GameObject("Launch Pad Tower");
        var tower = building.AddComponent<DestructibleBuilding>();
        // The collider is a child of the building because the damage pass finds the
        // DestructibleBuilding with GetComponentInParent from the collider it hits.
        var wall = new GameObject("Tower Collider") { layer = 15 };
        wall.transform.SetParent(building.transform, false);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 20f, 4f);
        building.transform.position = new Vector3(-8f, 10f, 0f);

        var camGo = new GameObject("FlightCamera") { tag = "MainCamera" };
        camGo.transform.position = new Vector3(250f, 40f, -150f);
        camGo.transform.rotation = Quaternion.LookRotation(Vector3.zero - camGo.transform.position);
        camGo.AddComponent<Camera>();
        camGo.AddComponent<FlightCamera>();
        camGo.AddComponent<CameraFX>();

        KSPHost.LoadScene(GameScenes.FLIGHT);
        KSPHost.Run(3f); // the mod prepares its sound pool and noise, and fires its hidden warm-up blast

        Console.WriteLine();
        Console.WriteLine("Exploding " + tank.partInfo.title + " (" + string.Join(", ",
            Enumerable.Range(0, tank.Resources.Count).Select(i => tank.Resources[i].amount + " " + tank.Resources[i].resourceName)) + ")");
        // Both values are read before explode(), so delays count from the blast and the tank's
        // position is known even if the part is gone afterwards.
        float t0 = Time.time;
        Vector3 tankAt = tank.transform.position;
        tank.explode();

        string look = null;
        float radius = 0f, shakeAt = -1f, shakeMax = 0f;
        AudioSource boom = null;
        bool shock = false;
        int fragments = 0, scorch = 0;
        GroundFire fire = null;
        // Effects expire during the 10 s, so each reading keeps its first sighting or its peak
        // instead of the last sample.
        while (Time.time - t0 < 10f)
        {
            KSPHost.Run(0.05f);
            // Only the first look seen is kept; the order of the checks decides which wins when
            // several are alive.
            if (look == null)
            {
                var cloud = KSPHost.Live<ExplosionCloud>().FirstOrDefault();
                var volume = KSPHost.Live<VolumeExplosion>().FirstOrDefault();
                var raymarch = KSPHost.Live<RaymarchExplosion>().FirstOrDefault();
                var particles = KSPHost.Live<ParticleCloud>().FirstOrDefault();
                if (cloud != null) { look = "volumetric cloud (ExplosionCloud)"; radius = cloud.transform.localScale.x; }
                else if (volume != null) look = "baked fluid-sim volume";
                else if (raymarch != null) look = "raymarched fireball";
                else if (particles != null) { look = "particle cloud"; radius = particles.transform.localScale.x; }
            }
            // PlayedAt >= t0 leaves out the voice of the warm-up blast fired during the 3 s
            // start-up run.
            boom = boom ?? KSPHost.Live<AudioSource>().FirstOrDefault(a => a.name == "ExplosionVoice" && a.PlayedAt >= t0);
            shock |= KSPHost.Live<Shockwave>().Length > 0;
            if (KSPHost.CameraShake > 0.001f && shakeAt < 0f) shakeAt = Time.time - t0;
            shakeMax = Math.Max(shakeMax, KSPHost.CameraShake);
            fragments = Math.Max(fragments, Fragments.LiveCount);
            scorch = Math.Max(scorch, KSPHost.Live<Scorch>().Length);
            fire = fire ?? KSPHost.Live<GroundFire>().FirstOrDefault();
        }

        float camDist = Vector3.Distance(camGo.transform.position, tankAt);
        Console.WriteLine("Look:            " + (look ?? "none") + (radius > 0f ? $", radius {radius:0.0} m" : ""));
        Console.WriteLine("Sound:           " + (boom != null ? $"boom at {boom.transform.position}, {boom.PlayedAt - t0:0.00} s after the blast (camera {camDist:0} m away)" : "none"));
        Console.WriteLine("Shock front:     " + (shock ? "drawn" : "none"));
        Console.WriteLine("Camera shake:    " + (shakeAt >= 0f ? $"from {shakeAt:0.00} s, up to {shakeMax:0.000} m" : "none"));
        Console.WriteLine("Fragments:       " + fragments);
        Console.WriteLine("Scorch marks:    " + scorch);
        Console.WriteLine("Ground fire:     " + (fire != null ? "burning at " + fire.transform.position + (fire.GetComponent<AudioSource>()?.isPlaying == true ? ", crackling" : "") : "none"));
        foreach (Part p in parts)
            Console.WriteLine($"  {p.partInfo.name,-16} " + (p == null || p.State == PartStates.DEAD ? "destroyed"
                : $"pushed to {p.Rigidbody.velocity.magnitude:0.0} m/s, skin heat {p.SkinFlux:0} kW"));
        Console.WriteLine("Building:        " + building.name + (tower.IsDestroyed ? " wrecked" : " standing"));
        Console.WriteLine("Stock explosions shown: " + FXMonger.ExplosionsShown);
    }
}
