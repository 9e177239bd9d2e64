// Stand-in for the Unity engine's audio (clips keep their samples, sources record what they play and when)
// and its immediate-mode GUI (laid out as calls, pressed by the host). Written for this project's tests and
// example, not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        /// <summary>
        /// The stream argument is ignored here and every clip keeps all its samples in memory,
        /// whereas Unity streams the clip when stream is true.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples * channels, System.Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true, loop, bypassReverbZones;
        public float spatialBlend, dopplerLevel = 1f, volume = 1f, pitch = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        /// <summary>Game time at which the last Play or PlayDelayed sounds; -1 before any.</summary>
        public float PlayedAt { get; private set; } = -1f;
        bool _stopped = true;

        public void Play() => PlayDelayed(0f);
        public void PlayDelayed(float delay) { PlayedAt = Time.time + delay; _stopped = false; }
        public void Stop() => _stopped = true;

        /// <summary>
        /// This is worked out from game time and clip length divided by pitch, not from real
        /// playback as in Unity. For example, a 2 s clip played at time 10 with pitch 2 stops
        /// counting as playing at time 11.
        /// </summary>
        public bool isPlaying => !_stopped && clip != null && Time.time >= PlayedAt
                                 && (loop || Time.time < PlayedAt + clip.length / Mathf.Max(0.01f, pitch));
    }

    public class GUISkin : Object { }
    public sealed class GUILayoutOption { }

    public class Event
    {
        public static Event current { get; } = new Event();
        public Vector2 mousePosition;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin;
        /// <summary>
        /// This does nothing here, so windows never move, whereas in Unity it lets the user drag
        /// the window.
        /// </summary>
        public static void DragWindow() { }
    }

    /// <summary>Lays nothing out: it records the texts drawn and answers the presses the host has queued.</summary>
    public static class GUILayout
    {
        internal static readonly List<string> Drawn = new List<string>();
        internal static string PendingClick;
        internal static string PendingSlideLabel;
        internal static float PendingSlideValue;
        static bool _sliderArmed;

        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();

        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, params GUILayoutOption[] options)
        {
            Drawn.Add(title);
            func(id);
            return rect;
        }

        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(text);
            _sliderArmed = PendingSlideLabel != null && text == PendingSlideLabel;
        }

        static bool Pressed(string text)
        {
            Drawn.Add(text);
            if (PendingClick == null || text.Trim() != PendingClick) return false;
            PendingClick = null;
            return true;
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Pressed(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Pressed(text) ? !value : value;

        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            if (!_sliderArmed) return value;
            _sliderArmed = false;
            PendingSlideLabel = null;
            return Mathf.Clamp(PendingSlideValue, min, max);
        }
    }
}
