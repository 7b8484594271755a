using System.Text.Json.Nodes;
using ClassMasterServer;
using ClassMasterWPF.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

// The services keep their settings and the login in static fields: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassMasterWPF.Tests;

/// <summary>
/// Starts the server stand-in in-process on a free loopback port and points the program's services
/// at it, as App.OnStartup does with CLASSMASTER_SERVER (exam server through scanin_settings.json).
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication? _app;
    public string Base { get; private set; } = "";
    public DateTime LoadedAt { get; private set; }
    public JsonObject Seed { get; } = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
    public ScaninSettings Exam => new() { ExamBaseUrl = Base };

    public async Task InitializeAsync()
    {
        LoadedAt = DateTime.Now;
        _app = StubServer.Build("http://127.0.0.1:0");
        await _app.StartAsync();
        Base = _app.Urls.First().TrimEnd('/');
        PointServices();
    }

    /// <summary>Points the services at the stand-in (again: other tests may have re-pointed a static setting).</summary>
    public void PointServices()
    {
        ApiService.BaseUrl = Base;
        OssService.BaseUrl = Base;
        UpdateService.ManifestUrl = Base + "/version.json";
        Exam.Save();   // ExamAppealService reads scanin_settings.json from the working directory
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}

/// <summary>Tests that share the stand-in and the static Session run one at a time.</summary>
[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandIn> { }
