// Stand-in for the school server, exam server, object storage and update host, used for tries and tests.
// App wiring and the request helpers; the endpoints are in SchoolApi.cs and ExamOssUpdate.cs.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClassMasterServer;

/// <summary>A refused request: HTTP status and message.</summary>
public sealed class Fail(int status, string message) : Exception(message) { public int Status { get; } = status; }

/// <summary>One request: query, JSON body and route values, read before the store lock is taken.</summary>
public sealed class Ctx
{
    public required HttpContext Http; public required JsonObject Body; public required Store St;
    public HttpRequest Req => Http.Request;
    public string BaseUrl => $"{Req.Scheme}://{Req.Host}";

    /// <summary>A value from the query string, else from the JSON body, else "".</summary>
    public string Q(string key) =>
        Req.Query.TryGetValue(key, out var v) && v.Count > 0 ? v[0] ?? "" : Body[key]?.ToString() ?? "";
    public int Int(string key) => int.TryParse(Q(key), out var v) ? v : 0;
    public string R(string key) => Req.RouteValues[key]?.ToString() ?? "";
    public int RInt(string key) => int.TryParse(R(key), out var v) ? v : 0;

    /// <summary>The calling teacher, identified by teacher_id.</summary>
    public Tch Me => St.Teacher(Int("teacher_id")) ?? throw new Fail(401, "未登录或教师不存在");
    public Tch Admin => Me is { IsAdmin: true } t ? t : throw new Fail(403, "仅管理员可操作");
}

public static class StubServer
{
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(JsonNode node, int status = 200) =>
        Results.Text(node.ToJsonString(Out), "application/json; charset=utf-8", null, status);

    /// <summary>Builds the app bound to url (port 0 picks a free port; read it back from app.Urls after StartAsync).</summary>
    public static WebApplication Build(string url, string? seedPath = null)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var store = Store.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        SchoolApi.Map(app, store);
        ExamOssUpdate.Map(app, store);
        return app;
    }

    /// <summary>Maps a JSON endpoint; handler runs under the store lock; Fail becomes {errKey: message}.</summary>
    public static void Api(WebApplication app, Store st, string method, string pattern, Func<Ctx, object> handler, string errKey = "message") =>
        app.MapMethods(pattern, new[] { method }, async (HttpContext http) =>
        {
            JsonObject body = new();
            if (http.Request.ContentLength != 0 && http.Request.Body is { } s)
                try { body = await JsonNode.ParseAsync(s) as JsonObject ?? new(); } catch (JsonException) { }
            var ctx = new Ctx { Http = http, Body = body, St = st };
            try
            {
                object res;
                lock (st) res = handler(ctx);
                return res as IResult ?? Json((JsonNode)res);
            }
            catch (Fail f) { return Json(new JsonObject { [errKey] = f.Message }, f.Status); }
        });

    public static JsonObject Msg(string m) => new() { ["message"] = m };

    public static async Task Main(string[] args)
    {
        var url = args.FirstOrDefault() ?? "http://127.0.0.1:5080";
        var app = Build(url);
        await app.StartAsync();
        Console.WriteLine("ClassMasterServer stand-in listening on " + string.Join(", ", app.Urls));
        await app.WaitForShutdownAsync();
    }
}
