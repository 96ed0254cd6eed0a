/*
 * Runs a meeting's live transcription, with one audio track, or two in online-meeting mode, each
 * captured, converted and streamed to its own Soniox connection. Each track runs an audio pump and
 * a transcript pump in parallel. The transcript pump merges every track's finalized lines into one
 * shared list under a single lock, which the public snapshot getters also take. DisposeAsync
 * cancels and stops capture before awaiting the pumps, and only then closes the Soniox clients.
 */
using Obvitia.Audio;
using Obvitia.Audio.Resampling;
using Obvitia.Audio.Wasapi;
using Obvitia.Relay;
using Obvitia.Stt;

namespace Obvitia.Session;

/// <summary>一条轨一条 Soniox 流。两条流绝不共用。</summary>
public sealed class MeetingSession : IAsyncDisposable
{
    private readonly RelayClient _relay;
    private readonly Func<Uri> _sonioxEndpoint;
    private readonly List<TrackPipeline> _tracks = [];
    private readonly List<SubtitleLine> _merged = [];
    private readonly object _mergeLock = new();
    private CancellationTokenSource? _cts;
    private readonly IConsentGate _consent;

    public MeetingSession(RelayClient relay, Func<Uri> sonioxEndpoint, IConsentGate consent)
    {
        _relay = relay;
        _sonioxEndpoint = sonioxEndpoint;
        _consent = consent;
    }

    /// <summary>
    /// Raised from a transcript pump thread, outside the merge lock, after a message adds or
    /// updates a finalized line, or while a draft is pending.
    /// </summary>
    public event Action? TranscriptChanged;

    public IReadOnlyList<SubtitleLine> Finalized
    {
        // Returns a copy taken under the merge lock, so callers never see a list that a pump is
        // changing.
        get { lock (_mergeLock) return [.. _merged]; }
    }

    public IReadOnlyList<(string Label, SubtitleLine Draft)> Drafts
    {
        // Only tracks whose assembler currently holds a draft appear, each paired with its label.
        get { lock (_mergeLock) return [.. _tracks.Where(t => t.Assembler.Draft is not null).Select(t => (t.Label, t.Assembler.Draft!))]; }
    }

    /// <remarks>合规闸：没有留档同意就不开麦、不开 WASAPI、不连 Soniox，<c>StartAsync</c> 可重试。</remarks>
    public async Task StartAsync(
        MeetingMode mode,
        SonioxTranslationMode translation,
        bool diarization,
        CancellationToken ct = default)
    {
        // Any earlier start that added tracks blocks a second start on the same instance.
        if (_tracks.Count > 0) throw new InvalidOperationException("会话已经开着了");

        // The consent check runs before any track is added, so a refused start leaves the session
        // unchanged and StartAsync can be called again.
        if (!_consent.IsConsentGiven([CloudService.ObvitiaRelay, CloudService.Soniox]))
        {
            throw new ConsentNotGivenException(_consent.CurrentVersion);
        }

        // Linked to the caller's token so that either DisposeAsync or the caller can stop every
        // pump.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        if (mode == MeetingMode.OnlineMeeting)
        {
            _tracks.Add(new TrackPipeline { Label = "对方", Source = CaptureSource.System });
            _tracks.Add(new TrackPipeline { Label = "我", Source = CaptureSource.LocalDevice });
        }
        else
        {
            _tracks.Add(new TrackPipeline { Label = "我", Source = CaptureSource.LocalDevice });
        }

        var started = 0;
        // With two tracks, a failing track records its reason and the loop moves on to the other
        // track. With one track, the exception is not caught and leaves StartAsync.
        foreach (var track in _tracks)
        {
            try
            {
                var stt = track.Source == CaptureSource.System ? SttTrack.Remote : SttTrack.Local;
                // Each track mints its own STT key, chosen as remote or local from the capture
                // source.
                var key = await _relay.MintSttKeyAsync(stt, _cts.Token);

                var fakeWav = Environment.GetEnvironmentVariable(
                    track.Source == CaptureSource.System ? "OBVITIA_FAKE_REMOTE_WAV" : "OBVITIA_FAKE_LOCAL_WAV");
                // If the track's environment variable names an existing file, audio comes from
                // that WAV file instead of the device.
                if (!string.IsNullOrWhiteSpace(fakeWav) && File.Exists(fakeWav))
                {
                    Console.Error.WriteLine($"[obvitia] FAKE AUDIO on {track.Label}: {fakeWav}");
                    track.Capture = new WavFileCapture(fakeWav);
                }
                else
                {
                    track.Capture = new WasapiCapture(track.Source, 64, 100);
                }

                track.Capture.Start();

                track.Stt = new SonioxStreamClient(_sonioxEndpoint());
                await track.Stt.StartAsync(new SonioxSessionConfig(key.ApiKey, translation, true, diarization), _cts.Token);

                // Pump holds both loops together, so DisposeAsync can await one task per track.
                track.Pump = Task.WhenAll(PumpAudioAsync(track, _cts.Token), PumpTranscriptAsync(track, _cts.Token));
                started++;
            }
            catch (Exception ex) when (_tracks.Count > 1)
            {
                track.FailureReason = $"{ex.GetType().Name}: {ex.Message}";
                track.Capture?.Dispose();
                track.Capture = null;
            }
        }

        // Reached only in two-track mode when both tracks failed. The message lists each label
        // with its failure reason.
        if (started == 0)
        {
            throw new InvalidOperationException("一条轨都没起来：" + string.Join("；", _tracks.Select(t => t.Label + ": " + t.FailureReason)));
        }
    }

    /// <summary>
    /// Downmixes each captured frame to mono, decimates it, and sends it as 16-bit little-endian
    /// PCM. Frames whose decimated output is empty are not sent.
    /// </summary>
    private async Task PumpAudioAsync(TrackPipeline track, CancellationToken ct)
    {
        // 降采样器是每条轨自己一份。
        var decimator = new Decimator(63);
        var format = track.Capture!.Format;
        try
        {
            await foreach (var frame in track.Capture.ReadFramesAsync(ct))
            {
                var mono = Downmix.ToMono(frame.Samples, format.Channels);
                var s16 = decimator.Process(mono);
                if (s16.Length > 0)
                {
                    await track.Stt!.SendAudioAsync(PcmConvert.ToS16Le(s16), ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (System.Net.WebSockets.WebSocketException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Feeds each Soniox message to the track's assembler and copies newly finalized lines into the
    /// shared merge, tagged with the track label as Origin.
    /// </summary>
    private async Task PumpTranscriptAsync(TrackPipeline track, CancellationToken ct)
    {
        try
        {
            await foreach (var msg in track.Stt!.ReadMessagesAsync(ct))
            {
                bool changed;
                lock (_mergeLock)
                {
                    track.Assembler.Process(msg);
                    var finalized = track.Assembler.Finalized;
                    changed = finalized.Count > track.MergedCount;
                    // A late translation updates the assembler's last line in place; its merged copy follows.
                    if (track.MergedCount > 0 && finalized[track.MergedCount - 1].Translation != _merged[track.LastMergedAt].Translation)
                    {
                        _merged[track.LastMergedAt] = finalized[track.MergedCount - 1] with { Origin = track.Label };
                        changed = true;
                    }
                    // Only lines beyond MergedCount are appended, so each finalized line enters
                    // the merge once, in the order it arrives across tracks.
                    for (var i = track.MergedCount; i < finalized.Count; i++)
                    {
                        _merged.Add(finalized[i] with { Origin = track.Label });
                        track.LastMergedAt = _merged.Count - 1;
                    }

                    track.MergedCount = finalized.Count;
                }

                if (changed || track.Assembler.Draft is not null)
                {
                    TranscriptChanged?.Invoke();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (System.Net.WebSockets.WebSocketException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>αS3 的页脚诊断。不带任何音频、转写文本、密钥。</summary>
    public SessionDiagnostics Diagnostics() => new()
    {
        Tracks = _tracks.Select(t => new TrackDiagnostics
        {
            Label = t.Label,
            DeviceFrames = t.Capture?.DeviceFrames ?? 0,
            SynthesizedFrames = t.Capture?.SynthesizedFrames ?? 0,
            DroppedFrames = t.Capture?.DroppedFrames ?? 0,
            AudioBytesSent = t.Stt?.AudioBytesSent ?? 0,
            TokensReceived = t.Stt?.TokensReceived ?? 0,
            SystemPeak = t.Capture?.SystemPeak() ?? float.NaN,
            FailureReason = t.FailureReason,
        }).ToList(),
    };

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the pumps' loops. Disposing the captures then ends any frame
        // reads still pending.
        _cts?.Cancel();
        foreach (var track in _tracks)
        {
            track.Capture?.Dispose();
            track.Capture = null;
        }

        // STT clients are disposed only after their pumps finish, so no pump uses a closed client.
        // Errors on this path are ignored.
        foreach (var track in _tracks)
        {
            if (track.Pump is not null)
            {
                try { await track.Pump; } catch { }
            }

            if (track.Stt is { } stt)
            {
                try { await stt.DisposeAsync(); } catch { }
                track.Stt = null;
            }
        }

        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Per-track state. Capture, Stt and Pump stay null for a track whose start failed.
    /// </summary>
    private sealed class TrackPipeline
    {
        public required string Label { get; init; }
        public required CaptureSource Source { get; init; }
        public IAudioCapture? Capture;
        public SonioxStreamClient? Stt;
        /// <summary>
        /// Count of this track's assembler lines already copied into the merge.
        /// </summary>
        public int MergedCount;
        /// <summary>Where this track's last merged line sits in the merge.</summary>
        public int LastMergedAt;
        public string? FailureReason;
        public Task? Pump;
        public readonly TranscriptAssembler Assembler = new();
    }
}
