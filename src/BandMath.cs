/*
 * Turns the latest audio samples into sixteen levels from 0 to 100. Bands windows the last 1024
 * samples, Transform runs an in-place FFT on them, and the strongest bin in each logarithmic band
 * is mapped from decibels onto that scale.
 */
using System;
using System.Collections.Generic;

internal static class BandMath
{
    public static int[] Bands(List<float> samples, int rate)
    {
        // Needs at least 1024 samples, or the index below goes negative; n must stay a power of
        // two for Transform.
        int n = 1024;
        double[] real = new double[n];
        double[] imag = new double[n];
        for (int i = 0; i < n; i++)
        {
            double window = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / (n - 1));
            real[i] = samples[samples.Count - n + i] * window;
        }
        Transform(real, imag);
        double bin = (double)rate / n;
        int[] bands = new int[16];
        for (int i = 0; i < 16; i++)
        {
            // Edges grow by 400^(1/16), about 1.454, from 40 Hz to 16000 Hz. Band 0 spans 40 to 58
            // Hz, which at 48000 Hz (a bin width of 46.875 Hz) is bin 1 alone. If first exceeds
            // last, peak stays 0 and the band reads 0.
            double low = 40.0 * Math.Pow(400.0, i / 16.0);
            double high = 40.0 * Math.Pow(400.0, (i + 1) / 16.0);
            int first = Math.Max(1, (int)(low / bin));
            int last = Math.Min(n / 2 - 1, (int)(high / bin));
            double peak = 0;
            for (int k = first; k <= last; k++) peak = Math.Max(peak, Math.Sqrt(real[k] * real[k] + imag[k] * imag[k]));
            // Adds 3 dB per octave above 40 Hz. A peak/n of 0.01 in band 0 gives -40 + 62 = 22 dB,
            // and 22/52 stores 42.
            double db = 20.0 * Math.Log10(peak / n + 1e-9) + 3.0 * Math.Log(Math.Max(low, 40.0) / 40.0, 2.0) + 62.0;
            double level = db / 52.0;
            if (level < 0) level = 0;
            if (level > 1) level = 1;
            bands[i] = (int)(level * 100);
        }
        return bands;
    }

    /// <summary>
    /// Bit-reversal reorders both arrays, then butterflies of doubling length combine halves,
    /// rotating the twiddle factor each step instead of recomputing it.
    /// </summary>
    private static void Transform(double[] real, double[] imag)
    {
        int n = real.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            while ((j & bit) != 0)
            {
                j &= ~bit;
                bit >>= 1;
            }
            j |= bit;
            if (j > i)
            {
                double swap = real[i];
                real[i] = real[j];
                real[j] = swap;
                swap = imag[i];
                imag[i] = imag[j];
                imag[j] = swap;
            }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = -2.0 * Math.PI / len;
            double cosine = Math.Cos(angle);
            double sine = Math.Sin(angle);
            for (int start = 0; start < n; start += len)
            {
                double cr = 1.0;
                double ci = 0.0;
                for (int i = 0; i < len / 2; i++)
                {
                    int e = start + i;
                    int o = e + len / 2;
                    double tr = cr * real[o] - ci * imag[o];
                    double ti = cr * imag[o] + ci * real[o];
                    real[o] = real[e] - tr;
                    imag[o] = imag[e] - ti;
                    real[e] += tr;
                    imag[e] += ti;
                    double next = cr * cosine - ci * sine;
                    ci = cr * sine + ci * cosine;
                    cr = next;
                }
            }
        }
    }
}
