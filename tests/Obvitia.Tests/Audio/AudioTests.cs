/*
 * Covers the audio path from captured frames to 16-bit PCM: channel downmix, float to
 * little-endian s16 conversion, the Decimator's level, stop band and independence from chunk
 * sizes, and WavFileCapture's real-time pacing, silence padding, end on dispose and format check.
 * Test signals come from the Wav helper, which writes temp WAV files and generates sine tones.
 */
using Obvitia.Audio;
using Obvitia.Audio.Resampling;

namespace Obvitia.Tests.Audio;

public class AudioTests
{
    [Fact]
    public void Downmix_averages_channels_and_copies_mono()
    {
        // Interleaved stereo frames are averaged: (1 + 0) / 2 = 0.5 and (-0.5 + 0.5) / 2 = 0.
        Assert.Equal([0.5f, 0f], Downmix.ToMono([1f, 0f, -0.5f, 0.5f], 2));
        float[] mono = [0.25f];
        var copy = Downmix.ToMono(mono, 1);
        Assert.Equal(mono, copy);
        // Mono input still comes back as a new array, so a caller can change the result without
        // touching its own buffer.
        Assert.NotSame(mono, copy);
    }

    [Fact]
    public void Pcm_clips_rounds_and_writes_little_endian()
    {
        // 2 and -2 clip to ±32767 (not -32768), 0.5 × 32767 = 16383.5 rounds to 16384, and 0.00002
        // × 32767 ≈ 0.66 rounds to 1.
        var bytes = PcmConvert.ToS16Le([2f, -2f, 0.5f, 0.00002f]);
        var shorts = Enumerable.Range(0, 4).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
        Assert.Equal(new short[] { 32767, -32767, 16384, 1 }, shorts);
        // Little-endian order puts the low byte 0xFF first for 32767, which is 0x7FFF.
        Assert.Equal(new byte[] { 0xFF, 0x7F }, bytes[..2]);
    }

    /// <summary>
    /// Skipping the first 100 samples leaves the filter's start-up transient out of the RMS.
    /// </summary>
    static float Rms(float[] s) => (float)Math.Sqrt(s.Skip(100).Average(x => (double)x * x));

    [Fact]
    public void Decimator_keeps_speech_band_level_and_suppresses_above_8k()
    {
        // Half a second at 48 kHz is 24000 samples, and 8000 output samples means a 3:1 reduction
        // to 16 kHz.
        var low = new Decimator(63).Process(Wav.Tone(1000, 0.5, 0.5f));
        Assert.Equal(8000, low.Length);
        // A sine of amplitude 0.5 has RMS 0.5/√2 ≈ 0.354, so the 1 kHz tone passes at unchanged
        // level, to two decimals.
        Assert.Equal(0.5 / Math.Sqrt(2), Rms(low), 2);
        var high = new Decimator(63).Process(Wav.Tone(20000, 0.5, 0.5f));
        // 20 kHz lies above the 8 kHz Nyquist limit of the 16 kHz output, so it has to be
        // attenuated almost to nothing rather than fold back into the band.
        Assert.True(Rms(high) < 0.005, $"20 kHz leaked at {Rms(high)}");
    }

    [Fact]
    public void Decimator_output_does_not_depend_on_chunking()
    {
        var tone = Wav.Tone(1500, 0.1, 0.8f);
        var whole = new Decimator(63).Process(tone);
        var dec = new Decimator(63);
        var parts = new List<float>();
        // Odd chunk sizes, single samples among them, force the decimator to carry filter history
        // and its position in the 3:1 step across calls.
        var chunks = new[] { 1, 2, 7, 100, 481, 1 };
        for (int at = 0, i = 0; at < tone.Length; at += chunks[i % chunks.Length], i++)
        {
            parts.AddRange(dec.Process(tone.AsSpan(at, Math.Min(chunks[i % chunks.Length], tone.Length - at))));
        }
        // A fresh decimator emits on its first sample, and the next single sample yields nothing
        // because it falls inside the same 3:1 step.
        var shortFrames = new Decimator(63);
        Assert.Single(shortFrames.Process([0.1f]));
        Assert.Empty(shortFrames.Process([0.2f]));
        Assert.Equal(whole.Length, parts.Count);
        // Chunked output must match the one-shot output sample for sample, to five decimals.
        for (var i = 0; i < whole.Length; i++) Assert.Equal(whole[i], parts[i], 5);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Wav_capture_plays_the_file_in_real_time_then_silence(bool asFloat)
    {
        // The right channel is the inverted left, so the two channels can be told apart by sign.
        var stereo = Wav.Tone(440, 0.1, 0.5f).SelectMany(s => new[] { s, -s }).ToArray();
        using var capture = new WavFileCapture(Wav.Write(stereo, 48000, 2, asFloat));
        capture.Start();
        Assert.Equal(new AudioFormat(48000, 2), capture.Format);
        var frames = new List<AudioFrame>();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await foreach (var f in capture.ReadFramesAsync())
        {
            frames.Add(f);
            if (frames.Count == 7) break;
        }
        // Each frame holds 960 samples per channel, 20 ms at 48 kHz, so the 0.1 s file fills 5
        // device frames and the last two are synthesized silence; the elapsed time shows frames
        // are released at playback pace.
        Assert.True(clock.ElapsedMilliseconds >= 110, $"not paced: {clock.ElapsedMilliseconds} ms");
        Assert.Equal((5L, 2L), (capture.DeviceFrames, capture.SynthesizedFrames));
        Assert.Equal(960 * 2, frames[0].Samples.Length);
        // Frame 1 starts at interleaved index 1920, so its sample 1001 is stereo[1920 + 1001].
        Assert.Equal(stereo[1920 + 1001], frames[1].Samples[1001], 3);
        Assert.Equal(0f, capture.SystemPeak());
        Assert.All(frames[5].Samples, s => Assert.Equal(0f, s));
    }

    [Fact]
    public async Task Disposing_a_capture_ends_a_pending_read()
    {
        var capture = new WavFileCapture(Wav.Write(new float[480], 48000, 1, false));
        capture.Start();
        var read = Task.Run(async () => { var n = 0; await foreach (var _ in capture.ReadFramesAsync()) n++; return n; });
        // Waiting for the first device frame makes Dispose land during a pending read, which must
        // then end the enumeration within two seconds.
        SpinWait.SpinUntil(() => capture.DeviceFrames > 0, 5000);
        capture.Dispose();
        Assert.True(await read.WaitAsync(TimeSpan.FromSeconds(2)) > 0);
    }

    [Fact]
    public void Wav_capture_rejects_other_formats()
    {
        var path = Wav.Write(new float[10], 48000, 1, false);
        // Byte 20 of the 44-byte header is the low byte of the fmt chunk's format tag, which
        // Wav.Write sets to 1 for PCM; the check happens in Start, not in the constructor.
        var bytes = File.ReadAllBytes(path);
        bytes[20] = 2; // ADPCM
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new WavFileCapture(path).Start());
    }
}
