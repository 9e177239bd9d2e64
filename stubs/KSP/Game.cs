// Stand-in for Kerbal Space Program's own classes (bodies, vessels, parts, scenes, settings, the stock
// explosion): only what src/ uses, written from how src/ uses it; not KSP's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public delegate void Callback();

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static GUISkin Skin = new GUISkin();
    public static Game CurrentGame = new Game();
}

public class Game
{
    public GameParameters Parameters = new GameParameters();
}

public class GameParameters
{
    public DifficultyParams Difficulty = new DifficultyParams();
    public class DifficultyParams { public bool IndestructibleFacilities; }
}

public static class CheatOptions
{
    public static bool NoCrashDamage;
    public static bool IgnoreMaxTemperature;
}

public static class GameSettings
{
    public static float SHIP_VOLUME = 1f;
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
}

/// <summary>KSP's double-precision vector.</summary>
public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : new Vector3d(); } }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3 a, Vector3d b) => (Vector3d)a - b;
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double k) => new Vector3d(a.x * k, a.y * k, a.z * k);
    public static Vector3d operator /(Vector3d a, double k) => new Vector3d(a.x / k, a.y / k, a.z / k);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

public class CelestialBody
{
    public string bodyName = "Kerbin";
    public Vector3d position;
    public double Radius = 600000.0;
    public double gravParameter = 3.5316e12;          // m³/s²
    public bool atmosphere = true, atmosphereContainsOxygen = true, ocean = true;
    public double atmosphereDepth = 70000.0;           // m
    public double atmospherePressureSeaLevel = 101.325; // kPa
    public double atmosphereScaleHeight = 5600.0;      // m

    public double GetAltitude(Vector3d worldPos) => (worldPos - position).magnitude - Radius;

    /// <summary>Static pressure in kPa, falling off exponentially with altitude inside the atmosphere.</summary>
    public double GetPressure(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0.0;
        return atmospherePressureSeaLevel * Math.Exp(-Math.Max(0.0, altitude) / atmosphereScaleHeight);
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
}

public static class FlightGlobals
{
    public static CelestialBody currentMainBody;
    public static Vessel ActiveVessel;
    public static List<Vessel> VesselsLoaded = new List<Vessel>();

    /// <summary>Gravity at a point, from the main body's gravitational parameter.</summary>
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        if (currentMainBody == null) return new Vector3d();
        Vector3d r = pos - currentMainBody.position;
        return -r.normalized * (currentMainBody.gravParameter / r.sqrMagnitude);
    }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public bool packed;
    public Vector3 vesselSize = Vector3.one;

    /// <summary>Centre of mass of the live parts (the vessel's own position without any).</summary>
    public Vector3 CoM
    {
        get
        {
            Vector3 sum = Vector3.zero;
            float mass = 0f;
            foreach (Part p in parts)
            {
                if (p == null) continue;
                float m = p.mass + p.resourceMass;
                sum += p.transform.position * m;
                mass += m;
            }
            return mass > 0f ? sum / mass : transform.position;
        }
    }

    public Vector3d CoMD => CoM;
}

public enum PartStates { IDLE, DEAD }

public class PartResourceDefinition
{
    // Densities in tonnes per unit, as KSP's resource definitions give them.
    static readonly Dictionary<string, float> Densities = new Dictionary<string, float>
    {
        { "LiquidFuel", 0.005f }, { "Oxidizer", 0.005f }, { "SolidFuel", 0.0075f }, { "MonoPropellant", 0.004f },
        { "XenonGas", 0.0001f }, { "Ore", 0.01f }, { "ElectricCharge", 0f }, { "IntakeAir", 0.005f }, { "Ablator", 0.001f },
    };

    public string name;
    public float density;

    public static PartResourceDefinition Get(string name)
        => new PartResourceDefinition { name = name, density = Densities.TryGetValue(name, out float d) ? d : 0.005f };
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public PartResourceDefinition info;
}

public class PartResourceList
{
    readonly List<PartResource> _list = new List<PartResource>();
    public int Count => _list.Count;
    public PartResource this[int i] => _list[i];

    public PartResource Add(string name, double amount, double maxAmount)
    {
        var r = new PartResource { resourceName = name, amount = amount, maxAmount = maxAmount, info = PartResourceDefinition.Get(name) };
        _list.Add(r);
        return r;
    }
}

public class AvailablePart
{
    public string name, title;
    public Part partPrefab;
}

public class Part : MonoBehaviour
{
    static uint _nextId;
    public uint flightID = ++_nextId;
    public PartResourceList Resources = new PartResourceList();
    public float mass;
    public float crashTolerance = 9f;
    public double explosionPotential = 0.5;
    public PartStates State = PartStates.IDLE;
    public Vessel vessel;
    public AvailablePart partInfo;

    /// <summary>Skin heat taken so far through AddSkinThermalFlux (kW, summed).</summary>
    public double SkinFlux;

    public float resourceMass
    {
        get
        {
            double m = 0;
            for (int i = 0; i < Resources.Count; i++) m += Resources[i].amount * Resources[i].info.density;
            return (float)m;
        }
    }

    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    /// <summary>
    /// Only adds the flux to SkinFlux. KSP's AddSkinThermalFlux feeds the part's thermal simulation
    /// and heats its skin, which nothing here does.
    /// </summary>
    public void AddSkinThermalFlux(double kilowatts) => SkinFlux += kilowatts;

    /// <summary>As KSP does: the stock explosion at the part, then the part dies and leaves its vessel.</summary>
    public void explode()
    {
        if (State == PartStates.DEAD) return;
        FXMonger.Explode(this, transform.position, explosionPotential);
        State = PartStates.DEAD;
        vessel?.parts.Remove(this);
        vessel = null;
        Destroy(gameObject);
    }
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.FirstOrDefault(p => p.name == name);
}

public static class FXMonger
{
    /// <summary>Stock explosions that were shown (the stock effect draws nothing here; it is counted).</summary>
    public static int ExplosionsShown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Explode(Part source, Vector3d blastPos, double howhard)
    {
        // Only counts the call and ignores the part, position and strength. KSP's Explode plays
        // the stock explosion effect at that position.
        ExplosionsShown++;
    }
}

public class VFXSequencer : MonoBehaviour
{
    public int Plays;
    public void Play() => Plays++;
}

public class DestructibleBuilding : MonoBehaviour
{
    public VFXSequencer DemolitionFXPrefab;
    public bool IsDestroyed { get; private set; }

    public void Demolish()
    {
        // Only sets IsDestroyed and plays the FX prefab. KSP's Demolish also puts the facility
        // into its destroyed state, which this stub does not model.
        if (IsDestroyed) return;
        IsDestroyed = true;
        if (DemolitionFXPrefab != null) DemolitionFXPrefab.Play();
    }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;

    void Awake()
    {
        fetch = this;
        mainCamera = GetComponent<Camera>();
    }
}

/// <summary>The flight camera's FX stack; the host applies its modules to the flight camera every frame.</summary>
public class CameraFX : MonoBehaviour
{
    public static CameraFX Instance;
    public CameraFXModules.CameraFXCollection FX = new CameraFXModules.CameraFXCollection();

    void Awake() { Instance = this; }
}

[Flags]
public enum ControlTypes : ulong { All = ulong.MaxValue }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes locks, string lockID) => lockStack[lockID] = locks;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> _handlers = new List<OnEvent>();
    public readonly string name;
    public EventVoid(string name) { this.name = name; }
    /// <summary>
    /// Handlers are only stored, and this stub has no Fire, so none is ever called. KSP's EventVoid
    /// invokes each added handler when the event fires.
    /// </summary>
    public void Add(OnEvent e) => _handlers.Add(e);
    public void Remove(OnEvent e) => _handlers.Remove(e);
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
}

/// <summary>Reads every .cfg under GameData into config nodes.</summary>
public class GameDatabase
{
    public static GameDatabase Instance;
    readonly List<ConfigNode> _nodes = new List<ConfigNode>();

    public static GameDatabase Load(string gameDataPath)
    {
        var db = new GameDatabase();
        if (System.IO.Directory.Exists(gameDataPath))
            foreach (string f in System.IO.Directory.GetFiles(gameDataPath, "*.cfg", System.IO.SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                db._nodes.AddRange(ConfigNode.Load(f).nodes);
        return db;
    }

    public ConfigNode[] GetConfigNodes(string typeName) => _nodes.Where(n => n.name == typeName).ToArray();

    // No textures are loaded by the stand-in: nothing is drawn.
    public Texture2D GetTexture(string url, bool asNormalMap) => null;
}

namespace CameraFXModules
{
    [Flags]
    public enum Views { FlightExternal = 1, FlightInternal = 2 }

    public class CameraFXCollection : List<CameraFXModule>
    {
        public void AddFX(CameraFXModule fx) { Add(fx); fx.OnFXAdded(this); }
    }

    public abstract class CameraFXModule
    {
        public string name;
        public Views views;
        public float linFactor, rotFactor;

        protected CameraFXModule(string name, Views views, float linFactor, float rotFactor)
        {
            this.name = name;
            this.views = views;
            this.linFactor = linFactor;
            this.rotFactor = rotFactor;
        }

        public virtual void OnFXAdded(CameraFXCollection host) { }
        public virtual void OnFXRemoved(CameraFXCollection host) { }
        public abstract Vector3 UpdateLocalPosition(Vector3 defaultPos, Vector3 currPos, float m, Views viewMask);
        public abstract Quaternion UpdateLocalRotation(Quaternion defaultRot, Quaternion currRot, float m, Views viewMask);
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { FLIGHT = 2 }

        public static ApplicationLauncher Instance;
        public static bool Ready;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // The hover and enable/disable callbacks are dropped, so they never run, whereas KSP's
            // launcher calls them when the button is hovered, enabled or disabled.
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, Scenes = visibleInScenes, Texture = texture };
            Buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => Buttons.Remove(button);
    }

    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        public ApplicationLauncher.AppScenes Scenes;
        public Texture Texture;
        public bool IsOn { get; private set; }

        public void SetTrue(bool makeCall = true)
        {
            if (IsOn) return;
            IsOn = true;
            if (makeCall) onTrue?.Invoke();
        }

        public void SetFalse(bool makeCall = true)
        {
            if (!IsOn) return;
            IsOn = false;
            if (makeCall) onFalse?.Invoke();
        }
    }
}
