using System;
using HarmonyLib;
using UnityEngine;

namespace ProceduralPyrotechnics
{
    // The one hook: the game's own request for an explosion.
    [HarmonyPatch(typeof(FXMonger), "Explode", new Type[] { typeof(Part), typeof(Vector3d), typeof(double) })]
    internal static class FXMongerExplodePatch
    {
        private static bool Prefix(Part source, Vector3d blastPos, double howhard)
        {
            Settings s = Settings.Instance;
            if (!s.Enabled || !HighLogic.LoadedSceneIsFlight)
                return true;

            try
            {
                Vector3 origin = blastPos;

                // Read before the blast tears the part down: whatever still sits inside the
                // shell is what went off.
                BlastMix mix = PartBlast.Read(source, -1f);

                // Damage first, then the effect.
                BlastDamage.Report(source, origin, mix);

                if (s.MergeExplosions && ExplosionManager.Instance != null)
                    ExplosionManager.Instance.Report(origin, mix);
                else
                    ProceduralPyrotechnic.Create(origin, mix);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[ProceduralPyrotechnics] Failed to spawn explosion: " + e);
                return true;
            }

            return !s.SuppressStockExplosion;
        }
    }
}
