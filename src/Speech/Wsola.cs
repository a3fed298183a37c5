/*
 * Time-stretches 16 kHz float audio by WSOLA: Hann windows are overlap-added at a fixed 600-sample
 * output hop while the input position advances by 600/stretch. Each window is taken from within
 * ±300 samples of that position, where it best correlates with the natural continuation of the
 * previous window. Stretches within 0.01 of 1 return a plain copy, and inputs shorter than 1800
 * samples fall back to linear interpolation.
 */
using System;

namespace DorreTix.Speech
{
    public static class Wsola
    {
        // Window 1200 samples ≈ 75 ms @16kHz — long enough to contain several glottal periods, so a
        // splice lines up with the waveform rather than landing off a voicing peak.
        private const int Wn = 1200;
        private const int Hs = 600; // synthesis hop at 0.5 overlap (50% overlap-add, complementary for Hann)
        /// <summary>
        /// Search radius: candidate windows start up to 300 samples either side of the nominal
        /// analysis position, clamped to the valid range.
        /// </summary>
        private const int Delta = 300;

        private static readonly float[] Hann = BuildHann(Wn);

        private static float[] BuildHann(int n)
        {
            var w = new float[n];
            for (int i = 0; i < n; i++)
                w[i] = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * i / (n - 1));
            return w;
        }

        /// <summary>Time-stretch by <paramref name="stretch"/> (>1 slows down). <paramref name="x"/> is at 16 kHz.</summary>
        public static float[] TimeStretch(float[] x, int start, int count, double stretch)
        {
            if (count <= 0) return Array.Empty<float>();
            if (Math.Abs(stretch - 1.0) < 0.01) { var o = new float[count]; Array.Copy(x, start, o, 0, count); return o; }
            if (count < Wn + Hs) return LinearResample(x, start, count, stretch);   // too short to splice

            // Analysis hop; for stretch 1.5, hA = round(600 / 1.5) = 400, so input advances 400
            // samples per 600 output samples and the output runs about 1.5 times longer.
            int hA = Math.Max(1, (int)Math.Round(Hs / stretch));
            int outLen = (int)Math.Round(count * stretch) + Wn;
            var outBuf = new float[outLen];
            var wSum = new float[outLen];

            int outPos = 0;
            int inPos = 0;
            int natural = 0;
            // Last input offset at which a full 1200-sample window still fits.
            int limit = count - Wn;

            while (outPos + Wn < outLen && inPos <= limit)
            {
                int lo = Math.Max(0, inPos - Delta);
                int hi = Math.Min(limit, inPos + Delta);
                int kPrev = Math.Clamp(natural, 0, limit);

                // Pick the candidate within ±Delta of the analysis position whose first half best
                // matches the natural continuation of the previous segment (normalized cross-correlation).
                double best = double.NegativeInfinity;
                int bestK = Math.Clamp(inPos, 0, limit);
                for (int k = lo; k <= hi; k++)
                {
                    double dot = 0, enW = 0;
                    int a = start + kPrev;
                    int b = start + k;
                    for (int i = 0; i < Hs; i++)
                    {
                        float wk = x[b + i];
                        dot += x[a + i] * wk;
                        enW += wk * wk;
                    }
                    // Only the candidate's energy normalizes the score; the previous segment's
                    // energy is the same for every k.
                    double nc = dot / Math.Sqrt(enW + 1e-9);
                    if (nc > best) { best = nc; bestK = k; }
                }

                int c = start + bestK;
                for (int i = 0; i < Wn; i++)
                {
                    float w = Hann[i];
                    outBuf[outPos + i] += x[c + i] * w;
                    wSum[outPos + i] += w;
                }

                // Next candidates are compared with the input one hop past this chosen window,
                // where it would have continued unstretched.
                natural = bestK + Hs;
                outPos += Hs;
                inPos += hA;
            }

            int len = Math.Min(outPos + Wn, outLen);
            while (len > 0 && wSum[len - 1] <= 1e-6f) len--;
            var final = new float[len];
            for (int i = 0; i < len; i++)
                final[i] = wSum[i] > 1e-6f ? outBuf[i] / wSum[i] : outBuf[i];
            return final;
        }

        private static float[] LinearResample(float[] x, int start, int count, double stretch)
        {
            int outLen = Math.Max(1, (int)Math.Round(count * stretch));
            var o = new float[outLen];
            // Maps the first and last output samples onto the first and last input samples; for
            // count 1000 and stretch 2, outLen is 2000 and scale is 999/1999.
            double scale = (double)(count - 1) / Math.Max(1, outLen - 1);
            for (int i = 0; i < outLen; i++)
            {
                double src = i * scale;
                int idx = (int)src;
                double frac = src - idx;
                int idx2 = Math.Min(count - 1, idx + 1);
                o[i] = (float)(x[start + idx] * (1 - frac) + x[start + idx2] * frac);
            }
            return o;
        }
    }
}
