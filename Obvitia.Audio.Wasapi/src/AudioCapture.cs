namespace Obvitia.Audio;

/// <summary>Where a track's audio comes from: what the system plays (loopback) or the microphone.</summary>
public enum CaptureSource { System, LocalDevice }

/// <summary>The shape of the frames a capture delivers; valid once <see cref="IAudioCapture.Start"/> returned.</summary>
public readonly record struct AudioFormat(int SampleRate, int Channels);

/// <summary>One chunk of interleaved float PCM.</summary>
public readonly record struct AudioFrame(float[] Samples);

/// <summary>A running audio source. Dispose ends a pending <see cref="ReadFramesAsync"/>.</summary>
public interface IAudioCapture : IDisposable
{
    AudioFormat Format { get; }
    void Start();
    IAsyncEnumerable<AudioFrame> ReadFramesAsync(CancellationToken ct = default);
    /// <summary>Frames that came from the device or file.</summary>
    long DeviceFrames { get; }
    /// <summary>Silent frames made up while the source delivered nothing.</summary>
    long SynthesizedFrames { get; }
    /// <summary>Frames lost because the reader fell behind.</summary>
    long DroppedFrames { get; }
    /// <summary>Linear peak (0..1) of the most recent frame, for the level meter.</summary>
    float SystemPeak();
}

public static class Downmix
{
    /// <summary>Averages the channels of each sample frame; one channel comes back as a copy.</summary>
    public static float[] ToMono(ReadOnlySpan<float> interleaved, int channels)
    {
        if (channels <= 1) return interleaved.ToArray();
        var mono = new float[interleaved.Length / channels];
        for (var i = 0; i < mono.Length; i++)
        {
            float sum = 0;
            for (var c = 0; c < channels; c++) sum += interleaved[i * channels + c];
            mono[i] = sum / channels;
        }
        return mono;
    }
}

public static class PcmConvert
{
    /// <summary>Float samples to signed 16-bit little-endian: clamped to [-1, 1], scaled by 32767, rounded.</summary>
    public static byte[] ToS16Le(ReadOnlySpan<float> samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            var v = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * 32767f);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), v);
        }
        return bytes;
    }

    /// <summary>Peak absolute level of a buffer, 0..1 for in-range audio.</summary>
    public static float Peak(ReadOnlySpan<float> samples)
    {
        float peak = 0;
        foreach (var s in samples) peak = Math.Max(peak, Math.Abs(s));
        return peak;
    }
}
