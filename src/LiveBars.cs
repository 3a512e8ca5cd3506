using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.Wave;

/// <summary>
/// Listens to what the PC plays (WASAPI loopback) and keeps the newest mono samples for the
/// spectrum bars.
/// </summary>
internal static class LiveBars
{
    private const int Keep = 4096;
    private static readonly object gate = new object();
    private static readonly List<float> samples = new List<float>();
    private static int rate = 48000;
    private static int started;
    private static WasapiLoopbackCapture capture;

    public static void Start()
    {
        if (Interlocked.Exchange(ref started, 1) == 1) return;
        // Without an output device (or without WASAPI at all) the bars simply stay empty.
        try
        {
            capture = new WasapiLoopbackCapture();
            capture.DataAvailable += delegate(object sender, WaveInEventArgs e) { Take(e.Buffer, e.BytesRecorded, capture.WaveFormat); };
            capture.StartRecording();
        }
        catch { capture = null; }
    }

    // Mixes the channels of one captured block down to mono and keeps the newest Keep samples.
    internal static void Take(byte[] buffer, int count, WaveFormat format)
    {
        int channels = Math.Max(1, format.Channels);
        bool floats = format.Encoding == WaveFormatEncoding.IeeeFloat || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
        int width = format.BitsPerSample / 8;
        if (width != 4 && width != 2) return;
        int frame = width * channels;
        lock (gate)
        {
            rate = format.SampleRate;
            for (int at = 0; at + frame <= count; at += frame)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++)
                    sum += floats ? BitConverter.ToSingle(buffer, at + c * width) : width == 2 ? BitConverter.ToInt16(buffer, at + c * width) / 32768f : BitConverter.ToInt32(buffer, at + c * width) / 2147483648f;
                samples.Add(sum / channels);
            }
            if (samples.Count > Keep) samples.RemoveRange(0, samples.Count - Keep);
        }
    }

    internal static List<float> Recent(out int sampleRate)
    {
        lock (gate)
        {
            sampleRate = rate;
            return new List<float>(samples);
        }
    }
}
