using System.Text.Json;
using System.Text.Json.Nodes;
using CalvaNix.Core.Model;
using CalvaNix.Core.Secrets;
using CalvaNix.Core.Settings;

namespace CalvaNix.Tests.Core;

/// <summary>Each test has its own data root, passed explicitly, so parallel classes never share files.</summary>
public sealed class StoresTests : IDisposable
{
    private readonly AppPaths _paths;

    public StoresTests()
    {
        var root = Directory.CreateTempSubdirectory("calvanix-core-").FullName;
        _paths = new AppPaths(root, Path.Combine(root, "temp"));
    }

    public void Dispose() => Directory.Delete(_paths.DataRoot, recursive: true);

    private static ConnectionProfile Profile() => new() { Name = "shop", Host = "127.0.0.1", Username = "deploy", Port = 2222 };

    /// <summary>Records holding lists compare by reference, so loaded values are compared as the JSON they write.</summary>
    private static string Json<T>(T value) where T : class => JsonSerializer.Serialize(value, JsonFileStore<T>.SerializerOptions);

    [Fact]
    public void StoresRoundTripThroughTheirFiles()
    {
        var profile = Profile() with { Shortcuts = [new RemoteShortcut("logs", "/var/log", ShortcutSource.Detected)] };
        var site = new Site { ConnectionId = profile.Id, Name = "shop.test", RootPath = "/srv/shop" };
        var outcome = RunOutcome.Started(profile, "runs/1", DateTimeOffset.Now, interactive: false) with { Status = RunStatus.Completed, SnapshotId = "ab12" };

        new SettingsStore(_paths.SettingsFile).Update(s => s with { BackupRoot = "/backups", Schedule = s.Schedule with { Enabled = true } });
        new ProfileStore(_paths.ProfilesFile, new InMemorySecretStore()).Upsert(profile);
        new BackupCatalogStore(_paths.CatalogFile).UpsertSite(site);
        Assert.True(new RunOutcomeStore(_paths.OutcomesDirectory).Write(outcome));

        var settings = new SettingsStore(_paths.SettingsFile).Current;
        Assert.Equal("/backups", settings.BackupRoot);
        Assert.True(settings.Schedule.Enabled);
        Assert.Equal(Json(profile), Json(Assert.Single(new ProfileStore(_paths.ProfilesFile, new InMemorySecretStore()).All)));
        Assert.Equal(Json(site), Json(Assert.Single(new BackupCatalogStore(_paths.CatalogFile).Sites)));
        Assert.Equal(outcome, new RunOutcomeStore(_paths.OutcomesDirectory).Read(profile.Id));
    }

    [Theory]
    [InlineData("settings")]
    [InlineData("profiles")]
    [InlineData("catalog")]
    public void DamagedFileIsSetAsideAndDefaultsReturn(string which)
    {
        var path = Path.Combine(_paths.DataRoot, which + ".json");
        File.WriteAllText(path, "{ \"Profiles\": [ {");
        var (quarantined, empty) = which switch
        {
            "settings" => new SettingsStore(path) is var s ? (s.QuarantinedPath, s.Current.BackupRoot is null) : default,
            "profiles" => new ProfileStore(path, new InMemorySecretStore()) is var p ? (p.QuarantinedPath, p.All.Count == 0) : default,
            _ => new BackupCatalogStore(path) is var c ? (c.QuarantinedPath, c.Sites.Count == 0) : default,
        };
        Assert.True(empty);
        Assert.False(File.Exists(path));
        Assert.Equal("{ \"Profiles\": [ {", File.ReadAllText(quarantined!));
    }

    [Fact]
    public void DamagedOutcomeReadsAsNoneAndHidesNoOther()
    {
        var store = new RunOutcomeStore(_paths.OutcomesDirectory);
        var kept = RunOutcome.Refused(Profile(), "refused", DateTimeOffset.Now, interactive: false);
        store.Write(kept);
        var damaged = Guid.NewGuid();
        File.WriteAllText(store.PathFor(damaged), "{ not json");
        Assert.Null(store.Read(damaged));
        Assert.Equal(kept, Assert.Single(store.All()));
    }

    [Fact]
    public void UnknownFieldsFromANewerVersionSurviveASave()
    {
        File.WriteAllText(_paths.SettingsFile, """
            { "SchemaVersion": 7, "FutureFlag": { "a": 1 }, "Schedule": { "Enabled": true, "FutureSlot": "03:00" } }
            """);
        var store = new SettingsStore(_paths.SettingsFile);
        Assert.True(store.FromNewerVersion);
        store.Update(s => s with { ShowHiddenFiles = true });

        var saved = JsonNode.Parse(File.ReadAllText(_paths.SettingsFile))!;
        Assert.Equal(7, (int)saved["SchemaVersion"]!);
        Assert.Equal(1, (int)saved["FutureFlag"]!["a"]!);
        Assert.Equal("03:00", (string)saved["Schedule"]!["FutureSlot"]!);
        Assert.True((bool)saved["ShowHiddenFiles"]!);
    }
}
