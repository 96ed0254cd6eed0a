/*
 * Builds 44-byte RIFF/WAVE files in the temp folder and sine-tone sample arrays for the audio
 * tests.
 */
namespace Obvitia.Tests.Audio;

/// <summary>Writes test WAV files: PCM16 or float32, interleaved.</summary>
static class Wav
{
    public static string Write(float[] interleaved, int rate, int channels, bool asFloat)
    {
        // A GUID in the name keeps parallel tests from writing to the same file.
        var path = Path.Combine(Path.GetTempPath(), $"obvitia-{Guid.NewGuid():N}.wav");
        using var w = new BinaryWriter(File.Create(path));
        var bytesPerSample = asFloat ? 4 : 2;
        var dataBytes = interleaved.Length * bytesPerSample;
        // The RIFF size counts the 36 header bytes after this field plus the data, for example 10
        // mono PCM16 samples give 36 + 20 = 56.
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        // Format tag 3 marks IEEE float and 1 integer PCM; the fmt chunk body is 16 bytes.
        w.Write("fmt "u8); w.Write(16); w.Write((short)(asFloat ? 3 : 1)); w.Write((short)channels);
        w.Write(rate); w.Write(rate * channels * bytesPerSample); w.Write((short)(channels * bytesPerSample)); w.Write((short)(bytesPerSample * 8));
        w.Write("data"u8); w.Write(dataBytes);
        foreach (var s in interleaved)
        {
            // PCM16 samples are scaled by 32767 and rounded, the same scale the PcmConvert test
            // expects.
            if (asFloat) w.Write(s); else w.Write((short)Math.Round(s * 32767));
        }
        return path;
    }

    /// <summary>
    /// The sample count is rate × seconds truncated, for example 0.1 s at 48 kHz gives 4800.
    /// </summary>
    public static float[] Tone(double hz, double seconds, float level, int rate = 48000) =>
        Enumerable.Range(0, (int)(rate * seconds)).Select(i => level * (float)Math.Sin(2 * Math.PI * hz * i / rate)).ToArray();

    /// <summary>Speech-like audio at 48 kHz mono: a 300 Hz tone for each burst, silence between.</summary>
    public static float[] Bursts(params (double Seconds, bool Voiced)[] parts) =>
        parts.SelectMany(p => p.Voiced ? Tone(300, p.Seconds, 0.5f) : new float[(int)(48000 * p.Seconds)]).ToArray();
}
