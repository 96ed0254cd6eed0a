/*
 * Runs RelayClient, RelayEndpointProber and SonioxStreamClient against the stub server that
 * StubsFixture starts in-process. The relay test mints a key, reads the entitlement, expects 401
 * for an unknown invite code and probes the stub's health. The Soniox test mints a key, streams
 * synthetic bursts of audio over the websocket, reads messages until the stream ends, and checks
 * both the raw tokens and what TranscriptAssembler builds from them.
 */
using Obvitia.Audio;
using Obvitia.Audio.Resampling;
using Obvitia.Relay;
using Obvitia.Stt;
using Obvitia.Tests.Audio;

namespace Obvitia.Tests.Stubs;

public class ClientsAgainstStubsTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    RelayClient Relay(string code = StubsFixture.InviteCode) => new(stubs.BaseUrl, code);

    [Fact]
    public async Task Relay_client_gets_entitlement_and_keys_for_a_known_code_and_401_for_others()
    {
        // The key is minted before the entitlement is read, so the quota shows at least one
        // issuance.
        var key = await Relay().MintSttKeyAsync(SttTrack.Remote);
        Assert.Equal("remote", key.Track);
        Assert.True(DateTimeOffset.Parse(key.ExpiresAt) > DateTimeOffset.UtcNow);
        var e = await Relay().GetEntitlementAsync();
        Assert.Equal("deepseek", e.ChatUpstream);
        Assert.True(e.Quota.SttKeyIssuancesThisPeriod >= 1);

        var ex = await Assert.ThrowsAsync<RelayException>(() => Relay("nobody").GetEntitlementAsync());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.NotNull(ex.Code);
        using var prober = new RelayEndpointProber();
        Assert.True((await prober.ProbeAllAsync([stubs.BaseUrl.ToString()]))[stubs.BaseUrl.ToString()].IsHealthy);
    }

    [Fact]
    public async Task Soniox_client_hears_speech_like_audio_as_final_tokens_then_end()
    {
        var key = await Relay().MintSttKeyAsync(SttTrack.Local);
        var client = new SonioxStreamClient(stubs.SonioxEndpoint);
        await client.StartAsync(new SonioxSessionConfig(key.ApiKey, new SonioxTranslationMode.None(), EnableSpeakerDiarization: true));
        // The clip is 0.2 s, then 0.8 s, then 0.6 s, and the single final token's span is checked
        // below to fall within 700–900 ms.
        var audio = Wav.Bursts((0.2, false), (0.8, true), (0.6, false));
        var dec = new Decimator(63);
        // Audio goes out in 960-sample chunks; each one passes through the same Decimator, which
        // is created once so its state carries across chunks, and is then converted to s16le
        // bytes.
        for (var at = 0; at < audio.Length; at += 960)
        {
            await client.SendAudioAsync(PcmConvert.ToS16Le(dec.Process(audio.AsSpan(at, 960))));
        }
        // An empty send comes after all the audio and before the messages are read to the end.
        await client.SendAudioAsync(ReadOnlyMemory<byte>.Empty);
        var assembler = new TranscriptAssembler();
        var tokens = new List<SonioxToken>();
        await foreach (var m in client.ReadMessagesAsync())
        {
            assembler.Process(m);
            tokens.AddRange(m.Tokens);
        }
        await client.DisposeAsync();

        Assert.Contains(tokens, t => !t.IsFinal);
        var final = tokens.Single(t => t.IsFinal && !TranscriptAssembler.IsMarker(t.Text));
        Assert.InRange(final.EndMs!.Value - final.StartMs!.Value, 700, 900);
        Assert.Equal("<end>", tokens.Last().Text);
        // Diarization is on, and the one line built from the stream carries speaker "2".
        Assert.Equal("2", Assert.Single(assembler.Finalized).Speaker);
    }
}
