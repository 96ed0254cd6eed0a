/*
 * Reads a whole PCM16 or float32 WAV file into memory and replays it as timed frames. Start walks
 * the RIFF chunks, converts the data chunk to float samples and sets Format. ReadFramesAsync needs
 * that Format to size its 20 ms frames, which it yields on a stopwatch schedule until the caller's
 * token or Dispose cancels it.
 */
namespace Obvitia.Audio;

/// <summary>
/// Plays a PCM16 or float32 WAV file as if it were a device: frames of 20 ms, paced in real time.
/// After the end of the file it keeps sending silence (counted as synthesized) so the recognizer
/// can finish the last utterance.
/// </summary>
public sealed class WavFileCapture(string path) : IAudioCapture
{
    private const int FrameMs = 20;
    private readonly CancellationTokenSource _disposed = new();
    private float[] _samples = [];
    private long _deviceFrames, _synthesizedFrames;
    private volatile float _peak;

    public AudioFormat Format { get; private set; }
    public long DeviceFrames => Interlocked.Read(ref _deviceFrames);
    public long SynthesizedFrames => Interlocked.Read(ref _synthesizedFrames);
    public long DroppedFrames => 0;
    public float SystemPeak() => _peak;

    public void Start()
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
        // The RIFF size field is skipped; the chunk walk stops at the end of the stream instead.
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
        int formatTag = 0, channels = 0, rate = 0, bits = 0;
        // The loop continues only while a full 8-byte chunk header remains.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            if (id == "fmt ")
            {
                formatTag = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                // This skips the byte rate (4 bytes) and block align (2 bytes) to reach bits per
                // sample; the next read skips whatever the chunk holds beyond its first 16 bytes.
                reader.ReadBytes(6);
                bits = reader.ReadInt16();
                reader.ReadBytes(size - 16);
            }
            else if (id == "data")
            {
                var data = reader.ReadBytes(size);
                // If the data chunk comes before fmt, formatTag is still 0 and the file falls into
                // the unsupported case. Dividing by 32768 maps PCM16 into [-1, 1).
                _samples = (formatTag, bits) switch
                {
                    (1, 16) => Enumerable.Range(0, data.Length / 2).Select(i => BitConverter.ToInt16(data, i * 2) / 32768f).ToArray(),
                    (3, 32) => Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToSingle(data, i * 4)).ToArray(),
                    _ => throw new InvalidDataException($"unsupported WAV format {formatTag}/{bits} bit"),
                };
                // Chunks after the data chunk are never read.
                break;
            }
            else
            {
                // RIFF pads odd-sized chunks to an even length, so a 5-byte chunk takes 6 bytes.
                reader.ReadBytes(size + (size & 1));
            }
        }
        // channels stays 0 only when no fmt chunk was seen.
        if (channels == 0) throw new InvalidDataException("WAV file has no fmt chunk");
        Format = new AudioFormat(rate, channels);
    }

    public async IAsyncEnumerable<AudioFrame> ReadFramesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposed.Token);
        // At 16 kHz stereo a frame is 16000 * 20 / 1000 * 2 = 640 samples.
        var frameSamples = Format.SampleRate * FrameMs / 1000 * Format.Channels;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long n = 0; ; n++)
        {
            // Frame n is due n * 20 ms after the first frame, so waits do not add up; a reader
            // that fell behind gets the overdue frames with no delay.
            var due = TimeSpan.FromMilliseconds(n * FrameMs) - clock.Elapsed;
            // Cancellation by Dispose ends the sequence quietly; cancellation by the caller's
            // token fails the filter below and surfaces as OperationCanceledException.
            try
            {
                if (due > TimeSpan.Zero) await Task.Delay(due, linked.Token);
                linked.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                yield break;
            }
            var start = n * frameSamples;
            var frame = new float[frameSamples];
            // The last partial frame is padded with zeros and still counts as a device frame;
            // every frame after the end is all silence and counts as synthesized.
            if (start < _samples.Length)
            {
                var count = (int)Math.Min(frameSamples, _samples.Length - start);
                Array.Copy(_samples, start, frame, 0, count);
                Interlocked.Increment(ref _deviceFrames);
            }
            else
            {
                Interlocked.Increment(ref _synthesizedFrames);
            }
            _peak = PcmConvert.Peak(frame);
            yield return new AudioFrame(frame);
        }
    }

    /// <summary>
    /// Cancelling the linked token cuts short a pending delay, so a reader waiting on it ends.
    /// </summary>
    public void Dispose() => _disposed.Cancel();
}
