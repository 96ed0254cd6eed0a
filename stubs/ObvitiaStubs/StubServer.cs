// Stand-in host for the outside services the program talks to: the project's relay (replaced by
// RelayStub), the LLM behind it (LlmStub) and Soniox's real-time WebSocket (SonioxStub).
namespace Obvitia.Stubs;

public static class StubServer
{
    public const string SonioxPath = "/transcribe-websocket";

    /// <summary>Settings come from appsettings.json, the environment (Stubs__InviteCodes__0=…) and the command line.</summary>
    public static WebApplication Build(string[] args, IDictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.Configure<StubSettings>(builder.Configuration.GetSection("Stubs"));
        builder.Services.AddSingleton<RelayStub>();
        var app = builder.Build();
        app.UseWebSockets();
        var relay = app.Services.GetRequiredService<RelayStub>();
        app.MapGet("/healthz", () => Results.Ok(new { ok = true }));
        app.MapGet("/v1/entitlement", (HttpRequest request) => relay.Entitlement(request));
        app.MapPost("/v1/stt/ephemeral", (HttpRequest request) => relay.MintSttKey(request));
        app.MapPost("/v1/chat/completions", (HttpRequest request) => relay.ChatCompletions(request));
        app.Map(SonioxPath, (HttpContext ctx) => SonioxStub.AcceptAsync(ctx, relay));
        return app;
    }
}

public sealed class StubSettings
{
    public List<string> InviteCodes { get; set; } = [];
    public string Plan { get; set; } = "trial";
    public string SelectedModel { get; set; } = "";
    public string ChatUpstream { get; set; } = "";
    public long TokenLimit { get; set; }
    public long SttSecondsLimit { get; set; }
    public int SttKeyLifetimeMinutes { get; set; } = 60;
}
