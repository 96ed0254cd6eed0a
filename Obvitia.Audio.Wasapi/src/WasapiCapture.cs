/*
 * Captures the default microphone, or a loopback of the default output, through NAudio and hands
 * the samples to a single reader through a bounded channel. Start opens the device, whose
 * DataAvailable handler copies each buffer into a frame and pushes it. A second thread pushes
 * silent frames whenever the device has gone quiet for too long. Dispose completes the channel so
 * a waiting reader finishes, then stops the device.
 */
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Obvitia.Audio.Wasapi;

/// <summary>
/// Shared-mode WASAPI capture through NAudio: the default microphone (LocalDevice) or a loopback of
/// the default output (System), asked for as 48 kHz float. Frames wait in a queue of
/// <c>queueFrames</c>; when it is full the newest frame is dropped. When the device delivers
/// nothing for <c>silenceAfterMs</c> (loopback sends no packets while nothing plays), that much
/// silence is made up so the stream stays continuous. Windows only.
/// </summary>
public sealed class WasapiCapture(CaptureSource source, int queueFrames, int silenceAfterMs) : IAudioCapture
{
    private const int SampleRate = 48000;
    /// <summary>
    /// TryWrite returns false while queueFrames frames are waiting, so Wait mode never blocks a
    /// writer here; the new frame is the one lost.
    /// </summary>
    private readonly Channel<AudioFrame> _queue = Channel.CreateBounded<AudioFrame>(
        new BoundedChannelOptions(queueFrames) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private NAudio.CoreAudioApi.WasapiCapture? _device;
    private volatile bool _stopped;
    /// <summary>
    /// The device and silence threads write these counters while other threads read them, hence
    /// Interlocked; the silence clock starts at construction.
    /// </summary>
    private long _deviceFrames, _synthesizedFrames, _droppedFrames, _lastDataMs = Environment.TickCount64;
    private volatile float _peak;

    public AudioFormat Format { get; private set; }
    public long DeviceFrames => Interlocked.Read(ref _deviceFrames);
    public long SynthesizedFrames => Interlocked.Read(ref _synthesizedFrames);
    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);
    public float SystemPeak() => _peak;

    public void Start()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("WASAPI capture needs Windows");
        // FillSilence reads Format.Channels, which Open sets, so the device is opened before the
        // silence thread starts.
        ComThread.RunInMta("wasapi-init", Open);
        ComThread.StartMta("wasapi-silence", FillSilence);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void Open()
    {
        var enumerator = new MMDeviceEnumerator();
        var device = source == CaptureSource.System
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        // The requested format keeps the device's mix channel count and changes only the rate and
        // the float encoding.
        var channels = device.AudioClient.MixFormat.Channels;
        _device = source == CaptureSource.System ? new WasapiLoopbackCapture(device) : new NAudio.CoreAudioApi.WasapiCapture(device);
        _device.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, channels);
        _device.DataAvailable += (_, e) =>
        {
            // A float sample is four bytes, so 3840 recorded bytes give 960 samples.
            var samples = new float[e.BytesRecorded / 4];
            Buffer.BlockCopy(e.Buffer, 0, samples, 0, samples.Length * 4);
            Interlocked.Exchange(ref _lastDataMs, Environment.TickCount64);
            Interlocked.Increment(ref _deviceFrames);
            Push(samples);
        };
        Format = new AudioFormat(SampleRate, channels);
        _device.StartRecording();
    }

    private void FillSilence()
    {
        while (!_stopped)
        {
            Thread.Sleep(silenceAfterMs / 2);
            var last = Interlocked.Read(ref _lastDataMs);
            if (Environment.TickCount64 - last < silenceAfterMs) continue;
            // The mark moves forward by exactly one chunk, not to now, so a long quiet stretch
            // keeps producing one chunk per silenceAfterMs.
            Interlocked.Exchange(ref _lastDataMs, last + silenceAfterMs);
            Interlocked.Increment(ref _synthesizedFrames);
            // At 200 ms and 2 channels this is 48000 * 200 / 1000 * 2 = 19200 samples.
            Push(new float[SampleRate * silenceAfterMs / 1000 * Format.Channels]);
        }
    }

    private void Push(float[] samples)
    {
        _peak = PcmConvert.Peak(samples);
        // A write refused after Dispose completed the channel is not counted as a drop.
        if (!_queue.Writer.TryWrite(new AudioFrame(samples)) && !_stopped) Interlocked.Increment(ref _droppedFrames);
    }

    public IAsyncEnumerable<AudioFrame> ReadFramesAsync(CancellationToken ct = default) => _queue.Reader.ReadAllAsync(ct);

    public void Dispose()
    {
        // _stopped is set before completing, so the refused writes that follow are not counted and
        // FillSilence exits at its next check.
        _stopped = true;
        _queue.Writer.TryComplete();
        if (!OperatingSystem.IsWindows()) return;
        // A failure while stopping is ignored so that the device is still disposed.
        try { _device?.StopRecording(); } catch (Exception) { }
        _device?.Dispose();
    }
}
