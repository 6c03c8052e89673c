/*
 * Checks when container engine settings send a data source to the engine, and how settings left by
 * an engine installer are taken over. The first test moves one settings object through the route
 * modes. The second points the per-user config folder at an empty temporary directory, drops an
 * installer file into it and finalizes twice.
 */
using DataSourceExplorer.Configuration;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, which matters because XDG_CONFIG_HOME, set
/// below, is process-wide.
/// </summary>
[Collection("Settings folder")]
public class ContainerEngineSettingsTests
{
    [Fact]
    public void Route_modes_choose_which_sources_go_to_the_container_engine()
    {
        var settings = new ContainerEngineSettings { Enabled = true, RouteMode = "AllRemote" };
        Assert.True(settings.ShouldRoute(DataSourceType.Salesforce));

        settings.RouteMode = "SelectedTypes";
        // The test expects the lowercase entry "redis" to match DataSourceType.Redis.
        settings.RemoteDataSourceTypes = ["redis"];
        Assert.True(settings.ShouldRoute(DataSourceType.Redis));
        Assert.False(settings.ShouldRoute(DataSourceType.Oracle));

        settings.RouteMode = "Local";
        Assert.False(settings.ShouldRoute(DataSourceType.Redis));
        // Enabled keeps its default here, and the test expects no routing even in AllRemote mode.
        Assert.False(new ContainerEngineSettings { RouteMode = "AllRemote" }.ShouldRoute(DataSourceType.Redis));
    }

    [Fact]
    public void Settings_an_engine_installer_left_are_adopted_once()
    {
        // On Unix, .NET resolves SpecialFolder.ApplicationData from XDG_CONFIG_HOME, so Load and
        // the folder built below both use this empty directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dse-config").FullName);
        Assert.False(ContainerEngineSettingsStore.Load().Enabled);
        Assert.False(ContainerRuntimeBootstrapService.TryFinalizeInstalledRuntime());

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataSourceExplorerClient");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "container-engine.installed.json"), """{"Enabled":true,"BaseUrl":"http://127.0.0.1:8091","ApiKey":"k"}""");
        Assert.True(ContainerRuntimeBootstrapService.TryFinalizeInstalledRuntime());
        Assert.Equal(("http://127.0.0.1:8091", true), (ContainerEngineSettingsStore.Load().BaseUrl, ContainerEngineSettingsStore.Load().Enabled));
        // The installer's settings were adopted by the call above, so finalizing again finds
        // nothing left to take over.
        Assert.False(ContainerRuntimeBootstrapService.TryFinalizeInstalledRuntime());
    }
}
