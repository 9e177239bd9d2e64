// The host's part of the stand-in for KSP: what the game itself does around a plug-in (loading the
// addons, running frames, holding the stock parts, applying camera FX, pressing GUI controls).
// Written for this project's tests and example; not KSP's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CameraFXModules;
using KSP.UI.Screens;
using UnityEngine;

public static class KSPHost
{
    static readonly List<GameObject> SceneAddons = new List<GameObject>();
    static readonly HashSet<Type> OnceStarted = new HashSet<Type>();
    static Vector3 _camRestPos;
    static Quaternion _camRestRot;
    static Camera _camRest;

    static KSPHost() { Engine.AfterLateUpdate = ApplyCameraFX; }

    /// <summary>Starts the game at a root folder: its GameData, the plug-ins in it and the Instantly addons.</summary>
    public static void Boot(string rootPath)
    {
        KSPUtil.ApplicationRootPath = rootPath;
        string gameData = Path.Combine(rootPath, "GameData");
        GameDatabase.Instance = GameDatabase.Load(gameData);
        ApplicationLauncher.Instance = new ApplicationLauncher();
        LoadStockParts();
        if (Directory.Exists(gameData))
            foreach (string dll in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories))
            {
                // Plug-ins here go straight through the .NET loader, by assembly name first and by
                // file path as the fallback. KSP loads the assemblies under GameData with its own
                // AssemblyLoader instead.
                try { Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
                catch { Assembly.LoadFrom(dll); }
            }
        StartAddons(KSPAddon.Startup.Instantly, null);
    }

    /// <summary>Switches scene: the last scene's addons go, this scene's start (once-only ones only once).</summary>
    public static void LoadScene(GameScenes scene)
    {
        foreach (GameObject go in SceneAddons) UnityEngine.Object.Destroy(go);
        SceneAddons.Clear();
        Engine.FlushDestroys();
        HighLogic.LoadedScene = scene;
        ApplicationLauncher.Ready = true;
        KSPAddon.Startup startup = scene == GameScenes.FLIGHT ? KSPAddon.Startup.Flight
            : scene == GameScenes.SPACECENTER ? KSPAddon.Startup.SpaceCentre
            : scene == GameScenes.MAINMENU ? KSPAddon.Startup.MainMenu
            : scene == GameScenes.TRACKSTATION ? KSPAddon.Startup.TrackingStation
            : scene == GameScenes.EDITOR ? KSPAddon.Startup.EditorAny : KSPAddon.Startup.EveryScene;
        StartAddons(startup, SceneAddons);
    }

    static void StartAddons(KSPAddon.Startup startup, List<GameObject> keep)
    {
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.IsDynamic) continue;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
            {
                var addon = t.GetCustomAttribute<KSPAddon>();
                if (addon == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                if (addon.startup != startup && !(addon.startup == KSPAddon.Startup.EveryScene && startup != KSPAddon.Startup.Instantly)) continue;
                if (addon.once && !OnceStarted.Add(t)) continue;
                var go = new GameObject(t.Name);
                go.AddComponent(t);
                keep?.Add(go);
            }
        }
    }

    /// <summary>One engine frame.</summary>
    public static void Frame(float dt = 0.02f) => Engine.Frame(dt);

    /// <summary>Frames paced to the wall clock, as a running game is, for this many game seconds.</summary>
    public static void Run(float seconds)
    {
        const double MinFrame = 1.0 / 60.0;
        var clock = Stopwatch.StartNew();
        double last = 0.0;
        float done = 0f;
        while (done < seconds)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (now - last < MinFrame) { Thread.Sleep(1); continue; }
            float dt = (float)Math.Min(now - last, 0.1);
            last = now;
            Frame(dt);
            done += dt;
        }
    }

    /// <summary>The next OnGUI pass presses the button or toggle with this label.</summary>
    public static void Click(string label) => GUILayout.PendingClick = label;

    /// <summary>The next OnGUI pass moves the slider drawn after the label with this text.</summary>
    public static void Slide(string label, float value)
    {
        GUILayout.PendingSlideLabel = label;
        GUILayout.PendingSlideValue = value;
    }

    /// <summary>The texts the last OnGUI pass drew.</summary>
    public static IReadOnlyList<string> Texts => GUILayout.Drawn.ToArray();

    public static Vector2 MousePosition
    {
        set => Event.current.mousePosition = value;
    }

    /// <summary>The live components of a type.</summary>
    public static T[] Live<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();

    /// <summary>Ends the game session: every object goes and the game's own state is cleared.</summary>
    public static void Reset()
    {
        Engine.Reset();
        SceneAddons.Clear();
        OnceStarted.Clear();
        FlightGlobals.currentMainBody = null;
        FlightGlobals.ActiveVessel = null;
        FlightGlobals.VesselsLoaded.Clear();
        Planetarium.fetch = null;
        FlightCamera.fetch = null;
        CameraFX.Instance = null;
        RenderSettings.sun = null;
        _camRest = null;
        HighLogic.LoadedScene = GameScenes.LOADING;
        HighLogic.CurrentGame = new Game();
        CheatOptions.NoCrashDamage = CheatOptions.IgnoreMaxTemperature = false;
        GameSettings.SHIP_VOLUME = 1f;
        InputLockManager.lockStack.Clear();
        ApplicationLauncher.Ready = false;
        ApplicationLauncher.Instance = new ApplicationLauncher();
        FXMonger.ExplosionsShown = 0;
        GUILayout.PendingClick = GUILayout.PendingSlideLabel = null;
        GUILayout.Drawn.Clear();
        Event.current.mousePosition = Vector2.zero;
    }

    // ---------------------------------------------------------------- the scene

    /// <summary>A new loaded vessel with no parts yet.</summary>
    public static Vessel AddVessel(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        Vessel v = go.AddComponent<Vessel>();
        FlightGlobals.VesselsLoaded.Add(v);
        return v;
    }

    /// <summary>A live copy of a stock part, full, standing at a position in a vessel.</summary>
    public static Part AddPart(Vessel vessel, string partName, Vector3 position)
    {
        AvailablePart info = PartLoader.getPartInfoByName(partName) ?? throw new ArgumentException("no stock part " + partName);
        Part prefab = info.partPrefab;
        var go = new GameObject(partName);
        go.transform.position = position;
        Part p = go.AddComponent<Part>();
        p.partInfo = info;
        p.mass = prefab.mass;
        p.crashTolerance = prefab.crashTolerance;
        for (int i = 0; i < prefab.Resources.Count; i++)
            p.Resources.Add(prefab.Resources[i].resourceName, prefab.Resources[i].maxAmount, prefab.Resources[i].maxAmount);
        go.AddComponent<BoxCollider>().size = prefab.GetComponent<BoxCollider>().size;
        go.AddComponent<Rigidbody>().mass = p.mass + p.resourceMass;
        p.vessel = vessel;
        vessel.parts.Add(p);
        Bounds b = go.GetComponent<BoxCollider>().bounds;
        foreach (Part q in vessel.parts) b.Encapsulate(q.GetComponent<BoxCollider>().bounds);
        vessel.vesselSize = b.size;
        return p;
    }

    // Stock-like parts: name, title, dry mass (t), diameter and height (m), resources at capacity.
    static void LoadStockParts()
    {
        PartLoader.LoadedPartsList.Clear();
        Stock("fuelTank", "FL-T400 Fuel Tank", 0.25f, 1.25f, 1.9f, ("LiquidFuel", 180), ("Oxidizer", 220));
        Stock("Size3LargeTank", "Kerbodyne S3-14400 Tank", 9f, 3.75f, 7.5f, ("LiquidFuel", 6480), ("Oxidizer", 7920));
        Stock("solidBooster1-1", "BACC \"Thumper\" Solid Fuel Booster", 1.5f, 1.25f, 5.4f, ("SolidFuel", 820));
        Stock("RCSTank1-2", "FL-R750 Monopropellant Tank", 0.4f, 1.25f, 1.5f, ("MonoPropellant", 750));
        Stock("xenonTank", "PB-X150 Xenon Container", 0.054f, 0.625f, 0.8f, ("XenonGas", 700));
        Stock("LargeTank", "Holding Tank", 2f, 2.5f, 3f, ("Ore", 1500));
        Stock("probeCoreOcto", "Probodobodyne OKTO", 0.1f, 0.625f, 0.3f, ("ElectricCharge", 10));
    }

    static void Stock(string name, string title, float dryMass, float diameter, float height, params (string res, double units)[] resources)
    {
        var go = new GameObject(name + " (prefab)");
        go.SetActive(false);
        Part p = go.AddComponent<Part>();
        p.mass = dryMass;
        foreach (var (res, units) in resources) p.Resources.Add(res, units, units);
        go.AddComponent<BoxCollider>().size = new Vector3(diameter, height, diameter);
        var info = new AvailablePart { name = name, title = title, partPrefab = p };
        p.partInfo = info;
        PartLoader.LoadedPartsList.Add(info);
    }

    // ---------------------------------------------------------------- camera FX

    // As KSP does: each frame the FX modules move the flight camera away from its rest pose.
    static void ApplyCameraFX()
    {
        CameraFX fx = CameraFX.Instance;
        Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
        if (fx == null || cam == null) return;
        Transform t = cam.transform;
        if (_camRest != cam) { _camRest = cam; _camRestPos = t.localPosition; _camRestRot = t.localRotation; }
        Vector3 pos = _camRestPos;
        Quaternion rot = _camRestRot;
        foreach (CameraFXModule m in fx.FX.ToArray())
        {
            pos = m.UpdateLocalPosition(_camRestPos, pos, 1f, Views.FlightExternal);
            rot = m.UpdateLocalRotation(_camRestRot, rot, 1f, Views.FlightExternal);
        }
        t.localPosition = pos;
        t.localRotation = rot;
    }

    /// <summary>How far the camera FX have moved the flight camera from its rest position this frame.</summary>
    public static float CameraShake => _camRest == null ? 0f : Vector3.Distance(_camRest.transform.localPosition, _camRestPos);
}
