using System;

namespace ProceduralPyrotechnics
{
    /// <summary>Procedural explosion bursts (no compiled .ogg files needed).
    ///
    /// Each burst is a multi-band noise body, an early high-band crack and a few debris crackles,
    /// soft-clipped and mixed with a Freeverb-style stereo tail. Deterministic for a given seed.
    /// </summary>
    internal static class ExplosionSynth
    {
        // Clamp-to-endpoints linear interpolation, matching numpy.interp's boundary behavior.
        private static readonly double[] DurMag = { 0.3, 1.0, 2.0, 4.0 };
        /// <summary>
        /// Seconds per magnitude, paired index for index with DurMag, which must stay ascending.
        /// Mag 1.5 gives 3.0 + 0.5 × 1.2 = 3.6 s before the ±jitter.
        /// </summary>
        private static readonly double[] DurSec = { 1.8, 3.0, 4.2, 5.6 };

        public static float[] Synthesize(float magnitude, int seed, int sampleRate, int channels)
        {
            int sr = sampleRate;
            if (channels < 1) channels = 1;
            // Output depends on the exact sequence of rng calls below. Reordering or adding a call
            // changes every burst for a given seed.
            var rng = new Rng(seed);
            double mag = Clamp(magnitude, 0.2, 4.0);

            double dur = Interp(mag, DurMag, DurSec) * rng.Uniform(0.92, 1.10);
            int n = (int)(sr * dur);
            int minN = sr / 10;
            if (n < minN) n = minN;

            double[] body = MultiBand(n, sr, rng, mag);
            double[] crack = Crack(n, sr, rng, mag);   // early ~3–6 kHz ignition pop
            double[] debris = Debris(n, sr, rng, mag); // bandpassed fragment crackles over the tail

            // Body and crack are brought to unit peak so the 0.92 / 0.32 weights set their
            // balance. Debris is left raw; its absolute gains are relative to those unit peaks.
            NormalizeInPlace(body, 1.0);
            NormalizeInPlace(crack, 1.0);

            var src = new double[n];
            for (int i = 0; i < n; i++)
                src[i] = 0.92 * body[i] + 0.32 * crack[i] + 0.16 * debris[i];
            NormalizeInPlace(src, 0.95);
            // Drive 1–1.3 on a 0.95 peak keeps the peak below 1, because tanh(0.95·d)/tanh(d) < 1.
            SoftClipInPlace(src, rng.Uniform(1.0, 1.3));

            // Independent wet amounts per channel give each burst its own stereo image.
            double wetAmountL = rng.Uniform(0.22, 0.38);
            double wetAmountR = rng.Uniform(0.22, 0.38);
            Reverb(src, sr, rng, mag, out double[] echoL, out double[] echoR);
            // Each wet channel is brought to unit peak, so the wet amount alone sets its level.
            // The reverb's internal input scaling then has no effect on loudness.
            NormalizeInPlace(echoL, 1.0);
            NormalizeInPlace(echoR, 1.0);

            var left = new double[n];
            var right = new double[n];
            for (int i = 0; i < n; i++)
            {
                left[i] = (1.0 - wetAmountL) * src[i] + wetAmountL * echoL[i];
                right[i] = (1.0 - wetAmountR) * src[i] + wetAmountR * echoR[i];
            }
            // 2 ms in and 80 ms out, which is 88 and 3528 samples at 44.1 kHz. The final sample is
            // always zeroed.
            EdgeFades(left, sr, 0.002, 0.08);
            EdgeFades(right, sr, 0.002, 0.08);

            // Interleaved float32 output; both channels share one peak so the image is kept.
            double peak = 0;
            for (int i = 0; i < n; i++)
            {
                double a = Math.Abs(left[i]); if (a > peak) peak = a;
                a = Math.Abs(right[i]); if (a > peak) peak = a;
            }
            // One gain for both channels, bringing the louder one to 0.92. A silent buffer is left
            // unscaled.
            double outPeak = peak > 1e-9 ? 0.92 / peak : 1.0;

            var x = new float[n * channels];
            if (channels >= 2)
            {
                for (int i = 0; i < n; i++) { x[channels * i] = (float)(left[i] * outPeak); x[channels * i + 1] = (float)(right[i] * outPeak); }
            }
            else
            {
                // Mono downmix averages L and R, so the differing wet amounts still shape the
                // result.
                for (int i = 0; i < n; i++) x[i] = (float)((left[i] + right[i]) * 0.5 * outPeak);
            }
            return x;
        }

        private static double[] MultiBand(int n, int sr, Rng rng, double mag)
        {
            var bands = new double[n];
            // This weight is passed in AddBand's `tau` slot, so larger blasts get longer band
            // decays. The last argument is each band's RMS level. At mag 1 the decays are 1.2 ×
            // 0.42–0.60 s.
            double weight = 0.75 + 0.45 * mag;
            AddBand(bands, n, sr, rng, 35,   70,   rng.Uniform(0.42, 0.60) * weight, 0.62);
            AddBand(bands, n, sr, rng, 70,   150,  rng.Uniform(0.40, 0.56) * weight, 0.65);
            AddBand(bands, n, sr, rng, 150,  400,  rng.Uniform(0.34, 0.50) * weight, 0.46);
            AddBand(bands, n, sr, rng, 400,  1100, rng.Uniform(0.34, 0.52) * weight, 0.35);
            AddBand(bands, n, sr, rng, 1100, 4200, rng.Uniform(0.22, 0.36) * weight, 0.24);

            // Low-passed envelope noise modulates the tonal bands for organic amplitude swirl.
            var env = rng.Noise(n);
            OnePoleLowpassInPlace(env, rng.Uniform(6.0, 14.0), sr, 4);
            double envPeak = 0;
            for (int i = 0; i < n; i++) { double a = Math.Abs(env[i]); if (a > envPeak) envPeak = a; }
            double k = 1.0 / (envPeak + 1e-9);
            // The envelope is scaled to unit peak, so the bands swing by at most ±30%.
            for (int i = 0; i < n; i++) bands[i] *= 1.0 + 0.30 * env[i] * k;
            return bands;
        }

        private static void AddBand(double[] dst, int n, int sr, Rng r, double lo, double hi, double tau, double weight)
        {
            var band = r.Noise(n);
            ButterBandpassInPlace(band, lo, hi, sr, 4);
            var env = EnvAd(n, sr, r.Uniform(0.8e-3, 3.0e-3), tau);
            double rms = 0;
            for (int i = 0; i < n; i++) { band[i] *= env[i]; rms += band[i] * band[i]; }
            rms = Math.Sqrt(rms / n) + 1e-12;
            // After the envelope, every band is scaled to RMS = weight, so its level does not
            // depend on its raw noise energy.
            double g = weight / rms;
            for (int i = 0; i < n; i++) dst[i] += band[i] * g;
        }

        // Crack: a brief (4–9 ms) noise pop in a high band, right at ignition — the sharper onset
        // an explosion has that a gunshot never does. Mixed over the body transient, relies on
        // the final normalize for overall level.
        private static double[] Crack(int n, int sr, Rng r, double mag)
        {
            var x = r.Noise(n);
            ButterBandpassInPlace(x, r.Uniform(220, 320), r.Uniform(3500, 5000), sr, 4);
            var env = EnvAd(n, sr, r.Uniform(0.3e-3, 1.0e-3), r.Uniform(0.004, 0.009));
            for (int i = 0; i < n; i++) x[i] *= env[i];
            return x;
        }

        // Debris: a few random bandpassed crackles spread from 60 ms to the end of the burst,
        // each with its own short decay — skipped entirely if the burst is too short.
        private static double[] Debris(int n, int sr, Rng r, double mag)
        {
            var x = new double[n];
            // Truncated count: mag 0.2 gives 1–4 crackles, mag 4 gives 4–13.
            int count = (int)(r.Uniform(2, 6) * (0.6 + 0.4 * mag));
            int lo = (int)(sr * 0.06);
            // Buffers no longer than 60 ms return silence, since no start index would be valid.
            if (lo >= n - 1) return x;
            for (int i = 0; i < count; i++)
            {
                int start = r.Range(lo, n - 1);
                int segLen = (int)(sr * r.Uniform(0.005, 0.025));
                // Crackles near the end are cut at the buffer edge. Those shorter than two samples
                // are dropped.
                int end = Math.Min(start + segLen, n);
                int len = end - start;
                if (len <= 1) continue;
                var seg = r.Noise(len);
                ButterBandpassInPlace(seg, r.Uniform(300, 600), r.Uniform(1100, 2000), sr, 4);
                double decay = sr * r.Uniform(0.004, 0.012);
                // Fragment strength falls off later in the burst.
                double gain = r.Uniform(0.03, 0.09) * (1.0 - 0.5 * start / n);
                for (int j = 0; j < len; j++)
                    x[start + j] += seg[j] * Math.Exp(-j / decay) * gain;
            }
            return x;
        }

        // Linear attack, then exponential decay.
        private static double[] EnvAd(int n, int sr, double attack, double decayTau)
        {
            // The floor only protects the ramp's division. The decay is still measured from the
            // unfloored attack, and decayTau must be positive.
            double at = Math.Max(attack, 1.0e-5);
            var env = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)sr;
                double a = Math.Min(t / at, 1.0);
                double te = Math.Max(t - attack, 0.0);
                env[i] = a * Math.Exp(-te / decayTau);
            }
            return env;
        }

        private static void NormalizeInPlace(double[] x, double peak)
        {
            double m = 0;
            for (int i = 0; i < x.Length; i++) { double a = Math.Abs(x[i]); if (a > m) m = a; }
            if (m > 1e-9)
            {
                double g = peak / m;
                for (int i = 0; i < x.Length; i++) x[i] *= g;
            }
        }

        // Tanh saturation, normalized so an input of 1 maps to 1; tames peaks gently.
        private static void SoftClipInPlace(double[] x, double drive)
        {
            double norm = Math.Tanh(drive);
            // Guards drive ≈ 0, where tanh(drive) would make the division blow up.
            if (norm < 1e-9) norm = 1e-9;
            for (int i = 0; i < x.Length; i++)
                x[i] = Math.Tanh(drive * x[i]) / norm;
        }

        // Linear fade-in and fade-out, bounded by the buffer length.
        private static void EdgeFades(double[] x, int sr, double fadeInSeconds, double fadeOutSeconds)
        {
            int nn = x.Length;
            int fi = (int)(sr * fadeInSeconds), fo = (int)(sr * fadeOutSeconds);
            // A fade of zero samples skips its loop, so no division by zero occurs.
            for (int i = 0; i < fi && i < nn; i++) x[i] *= (double)i / fi;
            for (int i = 0; i < fo && i < nn; i++) x[nn - 1 - i] *= (double)i / fo;
        }

        private static readonly double[] Q2 = { 0.70710678 }; // order 2 = one stage
        /// <summary>
        /// The standard Butterworth Q pair for a 4th-order cascade. Any order below 4 uses the
        /// single 2nd-order stage.
        /// </summary>
        private static readonly double[] Q4 = { 0.54119610, 1.30656296 }; // order 4 = two stages

        // Butterworth low/high-pass as cascaded 2nd-order (RBJ) biquads, processed in place.
        // fc is clamped into [1, 0.49*sr] so no caller can produce an undefined filter coefficient.
        private static void ButterLowpassInPlace(double[] x, double fc, double sr, int order)
        {
            // 0.49·sr keeps the cutoff just below Nyquist: 21609 Hz at 44.1 kHz.
            fc = Clamp(fc, 1.0, sr * 0.49);
            var qs = order >= 4 ? Q4 : Q2;
            foreach (double q in qs) Biquad.Lowpass(fc, sr, q).Process(x);
        }

        private static void ButterHighpassInPlace(double[] x, double fc, double sr, int order)
        {
            fc = Clamp(fc, 1.0, sr * 0.49);
            var qs = order >= 4 ? Q4 : Q2;
            foreach (double q in qs) Biquad.Highpass(fc, sr, q).Process(x);
        }

        private static void ButterBandpassInPlace(double[] x, double lo, double hi, double sr, int order)
        {
            // An inverted or empty band becomes a 1 Hz wide one instead of a filter with crossed
            // edges.
            if (hi <= lo) hi = lo + 1.0;
            ButterHighpassInPlace(x, lo, sr, order);
            ButterLowpassInPlace(x, hi, sr, order);
        }

        // One-pole exponential moving average, applied `passes` times (cheap, used only for the
        // slow amplitude-modulation envelope on the body).
        private static void OnePoleLowpassInPlace(double[] x, double fc, double sr, int passes)
        {
            // a = 1 − e^(−2π·fc/sr). At fc 10 Hz and 44.1 kHz, a ≈ 0.00142. Each pass restarts
            // from zero state.
            double a = 1.0 - Math.Exp(-2.0 * Math.PI * Math.Max(fc, 0.01) / sr);
            for (int p = 0; p < passes; p++)
            {
                double y = 0;
                for (int i = 0; i < x.Length; i++)
                {
                    y += a * (x[i] - y);
                    x[i] = y;
                }
            }
        }

        // Freeverb-style tail, delay lengths scaled by sr/44100: 8 parallel combs per channel into
        // 4 series allpasses per channel. Comb feedback scales with the explosion's magnitude plus
        // a little per-burst randomness, kept within [0.70, 0.9688] so it stays below unity gain.
        private static void Reverb(double[] dry, int sr, Rng r, double mag, out double[] wetL, out double[] wetR)
        {
            // a stays within [0, 0.96], so feedback = 0.70 + 0.28·a stays within [0.70, 0.9688].
            // At mag 1 without jitter, feedback is about 0.846.
            double a = Clamp(0.4 + 0.12 * mag + r.Uniform(-0.04, 0.04), 0.0, 0.96);
            double wetFeedback = (a * 0.28) + 0.70;
            double damp = Clamp(0.2 + r.Uniform(-0.05, 0.05), 0.05, 0.60);

            int[] combBase = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
            int[] apBase = { 556, 441, 341, 225 };
            double scale = sr / 44100.0;

            var combL = new Comb[8];
            var combR = new Comb[8];
            for (int i = 0; i < 8; i++)
            {
                combL[i] = new Comb(Size(combBase[i], 0, scale), wetFeedback, damp);
                // The right channel's delays are 23 samples longer (at 44.1 kHz), which
                // decorrelates the two tails.
                combR[i] = new Comb(Size(combBase[i], 23, scale), wetFeedback, damp);
            }
            var apL = new Allpass[4];
            var apR = new Allpass[4];
            for (int i = 0; i < 4; i++)
            {
                apL[i] = new Allpass(Size(apBase[i], 0, scale), 0.5);
                apR[i] = new Allpass(Size(apBase[i], 23, scale), 0.5);
            }

            int nn = dry.Length;
            wetL = new double[nn];
            wetR = new double[nn];
            for (int i = 0; i < nn; i++)
            {
                // Fixed input attenuation keeps the eight summed combs in range. The wet output is
                // renormalized afterwards regardless.
                double inp = dry[i] * 0.015;
                double l = 0, rt = 0;
                for (int j = 0; j < 8; j++)
                {
                    l += combL[j].Process(inp);
                    rt += combR[j].Process(inp);
                }
                for (int j = 0; j < 4; j++)
                {
                    l = apL[j].Process(l);
                    rt = apR[j].Process(rt);
                }
                wetL[i] = l;
                wetR[i] = rt;
            }
        }

        private static int Size(int baseLen, int extra, double scale)
        {
            int s = (int)Math.Round((baseLen + extra) * scale);
            // At least one sample, because the filters index their buffer at position 0
            // unconditionally.
            return s < 1 ? 1 : s;
        }

        private static double Clamp(double x, double lo, double hi) => x < lo ? lo : (x > hi ? hi : x);

        /// <summary>
        /// Requires xp ascending and the same length as fp. Values outside the table take the end
        /// values.
        /// </summary>
        private static double Interp(double x, double[] xp, double[] fp)
        {
            int n = xp.Length - 1;
            if (x <= xp[0]) return fp[0];
            if (x >= xp[n]) return fp[n];
            for (int i = 1; i <= n; i++)
            {
                if (x <= xp[i])
                {
                    double t = (x - xp[i - 1]) / (xp[i] - xp[i - 1]);
                    return fp[i - 1] + t * (fp[i] - fp[i - 1]);
                }
            }
            return fp[n];
        }

        /// <summary>Mono fire ambience loop: a flame bed from two one-pole filtered noises, a slow
        /// two-sine flicker, and sparse decaying crackle ticks. The tail is cross-faded into the
        /// head so the loop point is inaudible; normalized to 0.8 peak.</summary>
        public static float[] FireLoop(int sampleRate, float seconds, int seed)
        {
            var rng = new Random(seed);
            int n = Math.Max(1, (int)(sampleRate * seconds));
            // Overlap region for the seamless loop (cross-fade tail length).
            int overlap = Math.Min(n / 4, (int)(sampleRate * 0.25f));
            int total = n + overlap;
            var raw = new float[total];

            double flame = 0, lowState = 0, crackle = 0, crackleAmp = 0;
            // One-pole coefficients (a = exp(-2π·fc/sr)).
            double aLow = Math.Exp(-2d * Math.PI * 180d / sampleRate);
            // One-pole coefficient a = e^(−2π·fc/sr). For 180 Hz at 44.1 kHz, a ≈ 0.975.
            double aHigh = Math.Exp(-2d * Math.PI * 900d / sampleRate);
            // Crackle decay ~ exp(-dt/0.004 s).
            double crackleDecay = Math.Exp(-1.0 / (0.004 * sampleRate));

            for (int i = 0; i < total; i++)
            {
                double white = rng.NextDouble() * 2 - 1;
                // Two one-poles span the flame band; their difference lets faster edges through.
                flame = aLow * flame + (1 - aLow) * white;
                lowState = aHigh * lowState + (1 - aHigh) * white;
                double t = (double)i / sampleRate;
                double flicker = 0.75 + 0.25 * Math.Sin(t * 2.1 + 0.7) * Math.Sin(t * 0.83);
                // On average 25 fresh crackle pops per second.
                if (rng.NextDouble() < 25.0 / sampleRate)
                {
                    crackleAmp = 0.25 + 0.75 * rng.NextDouble(); // fresh pop amplitude
                }
                crackleAmp *= crackleDecay;
                crackle = crackleAmp * (rng.NextDouble() * 2 - 1);
                raw[i] = (float)((flame * 6.0 + (lowState - flame) * 1.5) * flicker + crackle * 0.35);
            }

            // Cross-fade the tail into the head so looping back to index 0 is inaudible.
            var loop = new float[n];
            for (int i = 0; i < n; i++) loop[i] = raw[i];
            for (int i = 0; i < overlap; i++)
            {
                float a = (float)i / overlap;
                // Equal-power fade. At i = 0 the sample is raw[n], the continuation of loop[n − 1]
                // = raw[n − 1], so wrapping from the end to index 0 follows the rendered signal.
                loop[i] = loop[i] * (float)Math.Sqrt(a) + raw[n + i] * (float)Math.Sqrt(1 - a);
            }
            // The floor keeps the normalizing division finite on an all-silent buffer.
            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(loop[i]));
            for (int i = 0; i < n; i++) loop[i] *= 0.8f / peak;

            return loop;
        }

        private sealed class Rng
        {
            private readonly Random _r;
            private double _spare;
            private bool _hasSpare;

            public Rng(int seed) { _r = new Random(seed); }

            public double Uniform(double a, double b) => a + (b - a) * _r.NextDouble();

            public int Range(int loInclusive, int hiExclusive)
            {
                // An empty or inverted range returns the lower bound instead of throwing.
                if (hiExclusive <= loInclusive) return loInclusive;
                return _r.Next(loInclusive, hiExclusive);
            }

            public double Gaussian()
            {
                if (_hasSpare) { _hasSpare = false; return _spare; }
                // Both draws are in (0, 1], so Log never receives 0.
                double u1 = 1.0 - _r.NextDouble(), u2 = 1.0 - _r.NextDouble(); // in (0,1]
                double rad = Math.Sqrt(-2.0 * Math.Log(u1));
                double z0 = rad * Math.Sin(2.0 * Math.PI * u2);
                // The second Box–Muller value is cached and returned by the next call.
                _spare = z0;
                _hasSpare = true;
                return rad * Math.Cos(2.0 * Math.PI * u2);
            }

            public double[] Noise(int n)
            {
                var x = new double[n];
                for (int i = 0; i < n; i++) x[i] = Gaussian();
                return x;
            }
        }

        // RBJ biquad in transposed direct form II, processed in place in a single forward pass.
        // Q values come from a fixed Butterworth cascade table — order 2 = one stage
        // (Q = 1/sqrt(2)), order 4 = two stages (Q = 0.541, 1.307).
        private struct Biquad
        {
            private double _b0, _b1, _b2, _a1, _a2;

            public static Biquad Lowpass(double fc, double sr, double q)
            {
                double w0 = 2.0 * Math.PI * fc / sr;
                double cos = Math.Cos(w0), sin = Math.Sin(w0), alpha = sin / (2.0 * q);
                return Normalized((1.0 - cos) / 2.0, 1.0 - cos, (1.0 - cos) / 2.0, 1.0 + alpha, -2.0 * cos, 1.0 - alpha);
            }

            public static Biquad Highpass(double fc, double sr, double q)
            {
                double w0 = 2.0 * Math.PI * fc / sr;
                double cos = Math.Cos(w0), sin = Math.Sin(w0), alpha = sin / (2.0 * q);
                return Normalized((1.0 + cos) / 2.0, -(1.0 + cos), (1.0 + cos) / 2.0, 1.0 + alpha, -2.0 * cos, 1.0 - alpha);
            }

            /// <summary>
            /// Every coefficient is divided by a0, so Process needs no leading-coefficient term.
            /// </summary>
            private static Biquad Normalized(double b0, double b1, double b2, double a0, double a1, double a2)
                => new Biquad { _b0 = b0 / a0, _b1 = b1 / a0, _b2 = b2 / a0, _a1 = a1 / a0, _a2 = a2 / a0 };

            public void Process(double[] x)
            {
                // State starts at zero on each call, so every buffer is filtered as if from
                // silence.
                double x1 = 0, x2 = 0;
                for (int i = 0; i < x.Length; i++)
                {
                    double xi = x[i];
                    double yi = _b0 * xi + x1;
                    x1 = _b1 * xi - _a1 * yi + x2;
                    x2 = _b2 * xi - _a2 * yi;
                    x[i] = yi;
                }
            }
        }

        // One feedback comb filter (damping lowpass in the feedback path, per channel instance).
        private sealed class Comb
        {
            private readonly double[] _buf;
            private readonly double _feedback, _damp1, _damp2;
            private int _i;
            private double _store;

            public Comb(int size, double feedback, double damp)
            {
                _buf = new double[size];
                _feedback = feedback;
                _damp1 = damp;
                _damp2 = 1.0 - damp;
            }

            public double Process(double inp)
            {
                double output = _buf[_i];
                // The damping low-pass in the loop: higher damp keeps more of the previous state,
                // so highs decay faster. Feedback below 1 is what lets the tail die out.
                _store = output * _damp2 + _store * _damp1;
                _buf[_i] = inp + _store * _feedback;
                if (++_i >= _buf.Length) _i = 0;
                return output;
            }
        }

        // One Schroeder allpass filter (per channel instance) — smears phase, which is what reads
        // as "diffuse tail" rather than one slap.
        private sealed class Allpass
        {
            private readonly double[] _buf;
            private readonly double _feedback;
            private int _i;

            public Allpass(int size, double feedback) { _buf = new double[size]; _feedback = feedback; }

            public double Process(double inp)
            {
                double bufout = _buf[_i];
                // Freeverb-style allpass: the output is the delayed sample minus the input.
                double output = -inp + bufout;
                _buf[_i] = inp + bufout * _feedback;
                if (++_i >= _buf.Length) _i = 0;
                return output;
            }
        }
    }
}
