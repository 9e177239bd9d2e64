using UnityEngine;

namespace ProceduralPyrotechnics
{
    // Global caps on how many synthesised dynamic lights, and how much light-flash intensity,
    // may turn on in the same moment, whichever fire path asks first.
    internal static class FxBudget
    {
        // Dynamic lights we allow to be on at once; each one is given back through ReleaseLight.
        private const int MaxLights = 5;

        private static int _lights;

        // Recent flash load: +1 per flash, decaying with a 0.4s e-fold.
        private static float _flash, _flashAt;

        // True → the caller may spawn a light. False → skip the Light entirely, never synthesise
        // a dimmed substitute.
        public static bool TakeLight()
        {
            if (_lights >= MaxLights)
                return false;
            _lights++;
            return true;
        }

        // Floors at 0, so a double release cannot drive the count negative.
        public static void ReleaseLight() => _lights = Mathf.Max(0, _lights - 1);

        // Scales a detonation's light/flash down by how much other flashes are already going up
        // in the same moment, then books this one against the next.
        public static float Flash()
        {
            float now = Time.time;
            _flash *= Mathf.Exp(-(now - _flashAt) / 0.4f);
            _flashAt = now;
            float scale = 1f / (1f + 0.7f * _flash);
            _flash += 1f;
            return scale;
        }
    }
}
