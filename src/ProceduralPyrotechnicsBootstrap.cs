using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    // Applies the Harmony patch once, as soon as the game has loaded its types (Startup.Instantly).
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ProceduralPyrotechnicsBootstrap : MonoBehaviour
    {
        private const string HarmonyId = "com.selvanix.proceduralpyrotechnics";
        private static bool _patched;

        public void Start()
        {
            // Prepare the noise data before the first explosion needs it.
            ExplosionCloud.PrewarmNoise();

            // _patched is static and is set only after PatchAll returns, so a second Start skips
            // patching while a failed attempt leaves it false. The noise prewarm above runs on
            // every Start.
            if (_patched) return;
            try
            {
                new Harmony(HarmonyId).PatchAll(Assembly.GetExecutingAssembly());
                _patched = true;
                Debug.Log("[ProceduralPyrotechnics] Harmony patch applied; stock explosions replaced with procedural ones.");
            }
            catch (System.Exception e)
            {
                Debug.LogError("[ProceduralPyrotechnics] Could not apply Harmony patch (is Harmony2 installed?): " + e);
            }
        }
    }
}
