/*
 * Holds every tunable option of the explosion effects as public fields with built-in defaults, and
 * exposes one shared copy through Instance. That copy is built lazily: Load starts from a fresh
 * default object and overlays it with each config node named NodeName, one key at a time, via
 * ApplyNode. Save does the reverse through ToNode, writing one such node into a single file under
 * the application root. ApplyNode and ToNode use the same key strings, so a value written by Save
 * can be read back by Load. ResetToDefaults swaps the shared copy for a default one without
 * touching the file.
 */
using System.IO;
using UnityEngine;

namespace ProceduralPyrotechnics
{
	public class Settings
	{
		/// <summary>
		/// Cached shared copy; it stays null until the first read of Instance or a call to
		/// ResetToDefaults.
		/// </summary>
		private static Settings _instance;
		public static Settings Instance
		{
			// The first read runs Load and caches its result, so later reads return that same
			// object and never re-read the config database. Edits made to its fields are visible
			// to every caller at once.
			get { return _instance ?? (_instance = Load()); }
		}

		/// <summary>
		/// Replaces the cached object with one built only from the field initializers below. It
		/// neither reloads config nodes nor writes the file, so the defaults last only until
		/// something calls Save.
		/// </summary>
		public static void ResetToDefaults()
		{
			_instance = new Settings();
		}

		/// <summary>
		/// Each initializer here is the value a setting keeps when no config node supplies its key,
		/// because Load starts from new Settings() and only overwrites keys it finds.
		/// </summary>
		public bool Enabled                 = true;
		public bool SuppressStockExplosion  = true;
		public bool EnableLight             = true;
		public bool EnableSparks            = true;
		public bool MergeExplosions         = true;
		public bool EnableCollision         = true;
		/// <summary>
		/// Integer settings such as this one are read and written as ints by the typed ConfigNode
		/// overloads in ApplyNode and ToNode.
		/// </summary>
		public int  CollisionQuality        = 2;
		public float CollisionDampen        = 0.55f;
		public float CollisionBounce        = 0.2f;

		// raymarch volume
		public bool  UseRaymarch            = true;
		public float RaymarchEnergy         = 1.0f;
		public float RaymarchReactivity     = 5.0f;
		public float RaymarchExposure       = 1.0f;
		public int   RaymarchSamples        = 32;
		public float RaymarchLifetime       = 1.2f;
		public bool  RaymarchDepthOcclusion = true;
		public bool  RaymarchKeepParticleSmoke = true;
		public int   MaxConcurrentRaymarch  = 20;
		public float RaymarchHeroRadius     = 8f;
		public int   RaymarchMinSamples     = 18;
		public float RaymarchSecondaryParticleScale = 0.45f;
		public float RaymarchResolutionScale = 0.5f;

		// cloud explosion
		public bool UseCloudExplosion = true;
		public int  CloudSteps        = 28;
		public int  CloudLobes        = 12;
		public float CloudTimeScale    = 1f;
		public float CloudSmokeTime    = 9f;
		public float CloudSmokeDensity = 1f;
		public float CloudSmokeAlbedo  = 0.55f;
		public float CloudFireBrightness = 1f;
		public bool  UseParticleCloud  = true;
		public bool  EnableGroundDust  = true;
		public bool  EnableDebris      = true;

		// volume explosion
		public bool  UseVolumeExplosion     = true;
		public int   VolumeSteps            = 20;
		public float VolumeLifetime         = 2.4f;
		public float VolumeScale            = 1f;
		public float VolumeDensityScale     = 1.2f;
		public float VolumeDensityContrast  = 1.6f;

		// propellant physics
		public bool  UseFuelPhysics        = true;
		public float FuelBlastRadius       = 9f;
		public float FireDuration          = 0.5f;
		public bool  EnableBlastDamage     = true;
		public float BlastDamageScale      = 1f;
		public float BlastPartStrength     = 15f;
		public float BlastForceScale       = 1f;
		public bool  BlastDamagesBuildings  = true;
		public bool  EnableShockwave        = true;
		public bool  EnableCameraShake      = true;
		public float CameraShakeScale       = 1f;
		public bool  SoundSpeedDelay        = true;
		public bool  EnableScorchMarks      = true;
		public float ScorchLifetime         = 90f;
		public bool  EnableGroundFires      = true;
		public float GroundFireDuration     = 1f;
		public int   MaxGroundFires         = 8;
		public bool  EnableFragments        = true;
		public int   MaxFragments           = 160;
		public float PartSizeMultiplier     = 1.6f;
		/// <summary>
		/// ScaleMultiplier, MinRadius and MaxRadius are loaded and saved like every other field;
		/// this class applies no clamp itself, and Load accepts a MinRadius above MaxRadius as
		/// written.
		/// </summary>
		public float ScaleMultiplier       = 1.0f; // global knob on final radius
		public float MinRadius             = 1f;   // clamp floor     (meters)
		public float MaxRadius             = 45f;  // clamp ceiling   (meters)
		public float FireLifetime          = 0.9f;
		public float SmokeLifetime         = 4.5f;
		public float LightIntensity        = 6f;

		public float MergeWindow           = 0.12f; // seconds
		public float MergeRadius           = 1.5f;  // meters

		public bool  EnableSound           = true;
		public float SoundVolume           = 5f;
		public float SoundMinDistance      = 25f;
		public float SoundMaxDistance      = 5000f;
		public float SoundMagnitudeScale   = 0.5f;
		public int    MaxConcurrentSounds  = 32;
		/// <summary>
		/// SoundRevision has no key in ApplyNode or ToNode, so every Load leaves it at 0 and Save
		/// never writes it.
		/// </summary>
		public int    SoundRevision        = 0;

		// raymarch energy and reactivity ranges
		public const float RaymarchEnergyMin     = 0.1f;
		/// <summary>
		/// These bounds are constants rather than settings; Load does not hold RaymarchEnergy or
		/// RaymarchReactivity to them, so a config value outside the range is kept as is.
		/// </summary>
		public const float RaymarchEnergyMax     = 5.0f;
		public const float RaymarchReactivityMin = 0f;
		public const float RaymarchReactivityMax = 10f;

		/// <summary>
		/// Node name shared by Load, which searches the database for it, and Save, which writes it
		/// as the child of the file's root node.
		/// </summary>
		private const string NodeName = "PROCEDURAL_PYROTECHNICS";

		#region Load / Save

		/// <summary>
		/// Builds defaults first, so an empty node list or an unavailable database still yields a
		/// complete, usable object.
		/// </summary>
		private static Settings Load()
		{
			Settings s = new Settings();
			try
			{
				GameDatabase db = GameDatabase.Instance;
				// A null database instance returns pure defaults; this result is still cached by
				// Instance, so later accesses will not retry the load.
				if (db == null) return s;
				// All nodes with this name from every loaded config are returned, so more than one
				// file can contribute settings.
				ConfigNode[] nodes = db.GetConfigNodes(NodeName);
				// Nodes are applied in array order onto the same object, so for a key set in two
				// nodes the later node wins; for example maxRadius = 30 followed by maxRadius = 60
				// leaves 60.
				foreach (ConfigNode node in nodes)
				{
					ApplyNode(node, s);
				}
			}
			catch (System.Exception e)
			{
				// Errors are only logged; s is returned with whatever nodes had already been
				// applied before the failure, mixed with defaults for the rest.
				Debug.LogError("[ProceduralPyrotechnics] Failed to load settings: " + e);
			}
			// Reached on both the normal and the failing path, so Load never returns null.
			return s;
		}

		/// <summary>
		/// Each TryGetValue writes through ref straight into the field, so a key missing from this
		/// node leaves the value already in s, whether default or set by an earlier node. Key
		/// strings here must stay identical to those in ToNode for a saved file to read back.
		/// </summary>
		private static void ApplyNode(ConfigNode node, Settings s)
		{
			node.TryGetValue("enabled",                ref s.Enabled);
			node.TryGetValue("suppressStockExplosion", ref s.SuppressStockExplosion);
			node.TryGetValue("enableLight",            ref s.EnableLight);
			node.TryGetValue("enableSparks",           ref s.EnableSparks);
			node.TryGetValue("mergeExplosions",        ref s.MergeExplosions);
			node.TryGetValue("enableCollision",        ref s.EnableCollision);
			node.TryGetValue("collisionQuality",       ref s.CollisionQuality);
			node.TryGetValue("collisionDampen",        ref s.CollisionDampen);
			node.TryGetValue("collisionBounce",        ref s.CollisionBounce);
			node.TryGetValue("useRaymarch",            ref s.UseRaymarch);
			node.TryGetValue("raymarchEnergy",         ref s.RaymarchEnergy);
			node.TryGetValue("raymarchReactivity",     ref s.RaymarchReactivity);
			node.TryGetValue("raymarchExposure",       ref s.RaymarchExposure);
			node.TryGetValue("raymarchSamples",        ref s.RaymarchSamples);
			node.TryGetValue("raymarchLifetime",       ref s.RaymarchLifetime);
			node.TryGetValue("raymarchDepthOcclusion", ref s.RaymarchDepthOcclusion);
			node.TryGetValue("raymarchKeepParticleSmoke", ref s.RaymarchKeepParticleSmoke);
			node.TryGetValue("maxConcurrentRaymarch",  ref s.MaxConcurrentRaymarch);
			node.TryGetValue("raymarchHeroRadius",     ref s.RaymarchHeroRadius);
			node.TryGetValue("raymarchMinSamples",     ref s.RaymarchMinSamples);
			node.TryGetValue("raymarchSecondaryParticleScale", ref s.RaymarchSecondaryParticleScale);
			node.TryGetValue("raymarchResolutionScale", ref s.RaymarchResolutionScale);
			node.TryGetValue("useCloudExplosion",      ref s.UseCloudExplosion);
			node.TryGetValue("cloudSteps",             ref s.CloudSteps);
			node.TryGetValue("cloudLobes",             ref s.CloudLobes);
			node.TryGetValue("cloudTimeScale",         ref s.CloudTimeScale);
			node.TryGetValue("cloudSmokeTime",         ref s.CloudSmokeTime);
			node.TryGetValue("cloudSmokeDensity",      ref s.CloudSmokeDensity);
			node.TryGetValue("cloudSmokeAlbedo",       ref s.CloudSmokeAlbedo);
			node.TryGetValue("cloudFireBrightness",    ref s.CloudFireBrightness);
			node.TryGetValue("useParticleCloud",       ref s.UseParticleCloud);
			node.TryGetValue("enableGroundDust",       ref s.EnableGroundDust);
			node.TryGetValue("enableDebris",           ref s.EnableDebris);
			node.TryGetValue("useVolumeExplosion",     ref s.UseVolumeExplosion);
			node.TryGetValue("volumeSteps",            ref s.VolumeSteps);
			node.TryGetValue("volumeLifetime",         ref s.VolumeLifetime);
			node.TryGetValue("volumeScale",            ref s.VolumeScale);
			node.TryGetValue("volumeDensityScale",     ref s.VolumeDensityScale);
			node.TryGetValue("volumeDensityContrast",  ref s.VolumeDensityContrast);
			node.TryGetValue("useFuelPhysics",         ref s.UseFuelPhysics);
			node.TryGetValue("fuelBlastRadius",        ref s.FuelBlastRadius);
			node.TryGetValue("fireDuration",           ref s.FireDuration);
			node.TryGetValue("enableBlastDamage",      ref s.EnableBlastDamage);
			node.TryGetValue("blastDamageScale",       ref s.BlastDamageScale);
			node.TryGetValue("blastPartStrength",      ref s.BlastPartStrength);
			node.TryGetValue("blastForceScale",        ref s.BlastForceScale);
			node.TryGetValue("blastDamagesBuildings",  ref s.BlastDamagesBuildings);
			node.TryGetValue("enableShockwave",        ref s.EnableShockwave);
			node.TryGetValue("enableCameraShake",      ref s.EnableCameraShake);
			node.TryGetValue("cameraShakeScale",       ref s.CameraShakeScale);
			node.TryGetValue("soundSpeedDelay",        ref s.SoundSpeedDelay);
			node.TryGetValue("enableScorchMarks",      ref s.EnableScorchMarks);
			node.TryGetValue("scorchLifetime",         ref s.ScorchLifetime);
			node.TryGetValue("enableGroundFires",      ref s.EnableGroundFires);
			node.TryGetValue("groundFireDuration",     ref s.GroundFireDuration);
			node.TryGetValue("maxGroundFires",         ref s.MaxGroundFires);
			node.TryGetValue("enableFragments",        ref s.EnableFragments);
			node.TryGetValue("maxFragments",           ref s.MaxFragments);
			node.TryGetValue("partSizeMultiplier",     ref s.PartSizeMultiplier);
			node.TryGetValue("scaleMultiplier",        ref s.ScaleMultiplier);
			node.TryGetValue("minRadius",              ref s.MinRadius);
			node.TryGetValue("maxRadius",              ref s.MaxRadius);
			node.TryGetValue("fireLifetime",           ref s.FireLifetime);
			node.TryGetValue("smokeLifetime",          ref s.SmokeLifetime);
			node.TryGetValue("lightIntensity",         ref s.LightIntensity);
			node.TryGetValue("mergeWindow",            ref s.MergeWindow);
			node.TryGetValue("mergeRadius",            ref s.MergeRadius);
			node.TryGetValue("enableSound",            ref s.EnableSound);
			node.TryGetValue("soundVolume",            ref s.SoundVolume);
			node.TryGetValue("soundMinDistance",       ref s.SoundMinDistance);
			node.TryGetValue("soundMaxDistance",       ref s.SoundMaxDistance);
			node.TryGetValue("soundMagnitudeScale",    ref s.SoundMagnitudeScale);
			node.TryGetValue("maxConcurrentSounds",    ref s.MaxConcurrentSounds);
		}

		/// <summary>
		/// Persists this object's current values, not necessarily the cached Instance; callers
		/// normally invoke it on Instance after changing fields.
		/// </summary>
		public bool Save()
		{
			try
			{
				// The unnamed root wraps a single NodeName child, so the written file contains one
				// top-level node with that name, which is the shape Load looks up.
				ConfigNode root = new ConfigNode();
				ConfigNode node = root.AddNode(NodeName);
				ToNode(node);
				// Path is relative to the application root; see ConfigPath.
				string path = ConfigPath();
				// Creates the mod folder if it is missing so the write does not fail on a fresh
				// setup; the call does nothing when the folder already exists.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				root.Save(path);
				return true;
			}
			catch (System.Exception e)
			{
				Debug.LogError("[ProceduralPyrotechnics] Failed to save settings: " + e);
				// A false return, with the error logged, tells the caller that the settings on
				// disk were not updated; the in-memory values are unchanged either way.
				return false;
			}
		}

		/// <summary>
		/// Writes one value per persisted field, in the same order and with the same keys as
		/// ApplyNode, so a missing or misspelled key here means that setting silently reverts to
		/// its default on the next load.
		/// </summary>
		private void ToNode(ConfigNode n)
		{
			n.AddValue("enabled",                Enabled);
			n.AddValue("suppressStockExplosion", SuppressStockExplosion);
			n.AddValue("enableLight",            EnableLight);
			n.AddValue("enableSparks",           EnableSparks);
			n.AddValue("mergeExplosions",        MergeExplosions);
			n.AddValue("enableCollision",        EnableCollision);
			n.AddValue("collisionQuality",       CollisionQuality);
			n.AddValue("collisionDampen",        CollisionDampen);
			n.AddValue("collisionBounce",        CollisionBounce);
			n.AddValue("useRaymarch",            UseRaymarch);
			n.AddValue("raymarchEnergy",         RaymarchEnergy);
			n.AddValue("raymarchReactivity",     RaymarchReactivity);
			n.AddValue("raymarchExposure",       RaymarchExposure);
			n.AddValue("raymarchSamples",        RaymarchSamples);
			n.AddValue("raymarchLifetime",       RaymarchLifetime);
			n.AddValue("raymarchDepthOcclusion", RaymarchDepthOcclusion);
			n.AddValue("raymarchKeepParticleSmoke", RaymarchKeepParticleSmoke);
			n.AddValue("maxConcurrentRaymarch",  MaxConcurrentRaymarch);
			n.AddValue("raymarchHeroRadius",     RaymarchHeroRadius);
			n.AddValue("raymarchMinSamples",     RaymarchMinSamples);
			n.AddValue("raymarchSecondaryParticleScale", RaymarchSecondaryParticleScale);
			n.AddValue("raymarchResolutionScale", RaymarchResolutionScale);
			n.AddValue("useCloudExplosion",      UseCloudExplosion);
			n.AddValue("cloudSteps",             CloudSteps);
			n.AddValue("cloudLobes",             CloudLobes);
			n.AddValue("cloudTimeScale",         CloudTimeScale);
			n.AddValue("cloudSmokeTime",         CloudSmokeTime);
			n.AddValue("cloudSmokeDensity",      CloudSmokeDensity);
			n.AddValue("cloudSmokeAlbedo",       CloudSmokeAlbedo);
			n.AddValue("cloudFireBrightness",    CloudFireBrightness);
			n.AddValue("useParticleCloud",       UseParticleCloud);
			n.AddValue("enableGroundDust",       EnableGroundDust);
			n.AddValue("enableDebris",           EnableDebris);
			n.AddValue("useVolumeExplosion",     UseVolumeExplosion);
			n.AddValue("volumeSteps",            VolumeSteps);
			n.AddValue("volumeLifetime",         VolumeLifetime);
			n.AddValue("volumeScale",            VolumeScale);
			n.AddValue("volumeDensityScale",     VolumeDensityScale);
			n.AddValue("volumeDensityContrast",  VolumeDensityContrast);
			n.AddValue("useFuelPhysics",         UseFuelPhysics);
			n.AddValue("fuelBlastRadius",        FuelBlastRadius);
			n.AddValue("fireDuration",           FireDuration);
			n.AddValue("enableBlastDamage",      EnableBlastDamage);
			n.AddValue("blastDamageScale",       BlastDamageScale);
			n.AddValue("blastPartStrength",      BlastPartStrength);
			n.AddValue("blastForceScale",        BlastForceScale);
			n.AddValue("blastDamagesBuildings",  BlastDamagesBuildings);
			n.AddValue("enableShockwave",        EnableShockwave);
			n.AddValue("enableCameraShake",      EnableCameraShake);
			n.AddValue("cameraShakeScale",       CameraShakeScale);
			n.AddValue("soundSpeedDelay",        SoundSpeedDelay);
			n.AddValue("enableScorchMarks",      EnableScorchMarks);
			n.AddValue("scorchLifetime",         ScorchLifetime);
			n.AddValue("enableGroundFires",      EnableGroundFires);
			n.AddValue("groundFireDuration",     GroundFireDuration);
			n.AddValue("maxGroundFires",         MaxGroundFires);
			n.AddValue("enableFragments",        EnableFragments);
			n.AddValue("maxFragments",           MaxFragments);
			n.AddValue("partSizeMultiplier",     PartSizeMultiplier);
			n.AddValue("scaleMultiplier",        ScaleMultiplier);
			n.AddValue("minRadius",              MinRadius);
			n.AddValue("maxRadius",              MaxRadius);
			n.AddValue("fireLifetime",           FireLifetime);
			n.AddValue("smokeLifetime",          SmokeLifetime);
			n.AddValue("lightIntensity",         LightIntensity);
			n.AddValue("mergeWindow",            MergeWindow);
			n.AddValue("mergeRadius",            MergeRadius);
			n.AddValue("enableSound",            EnableSound);
			n.AddValue("soundVolume",            SoundVolume);
			n.AddValue("soundMinDistance",       SoundMinDistance);
			n.AddValue("soundMaxDistance",       SoundMaxDistance);
			n.AddValue("soundMagnitudeScale",    SoundMagnitudeScale);
			n.AddValue("maxConcurrentSounds",    MaxConcurrentSounds);
		}

		/// <summary>
		/// Combines the root path with a fixed relative path; Save uses it, while Load reads from
		/// the game's config database instead of opening this file directly.
		/// </summary>
		private static string ConfigPath()
		{
			string root = KSPUtil.ApplicationRootPath;
			// The relative part uses forward slashes; Path.Combine only adds a separator between
			// root and this string and does not rewrite the slashes within it.
			return Path.Combine(root, "GameData/ProceduralPyrotechnics/Settings.cfg");
		}

		#endregion
	}
}
