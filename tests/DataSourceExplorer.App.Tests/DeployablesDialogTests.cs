/*
 * Drives the deployables dialog's view model as a user would, editing a destination route,
 * switching presets and toggling build settings. It checks that route names survive a preset
 * change, that the readiness texts name the first thing missing and announce their changes, and
 * that saved choices come back in a new dialog.
 */
namespace DataSourceExplorer.App.Tests;

/// <summary>The deployables dialog's route into a destination, as the user edits it.</summary>
public class DeployablesDialogTests
{
    [Fact]
    public void Route_object_names_survive_a_change_of_destination_preset()
    {
        // One saved target with one object and one field mapping; using it gives a single route
        // named after the object.
        var target = new OutputTargetDefinition { Name = "Sales" };
        var orders = new OutputTargetObjectDefinition { Name = "Orders" };
        orders.Mappings.Add(new OutputTargetFieldMapping { SourceFieldOrDocument = "id", TargetField = "id" });
        target.Objects.Add(orders);

        var dialog = new GenerateDeployablesViewModel();
        dialog.SetOutputTargets([target]);
        dialog.UseSavedOutputTarget = true;
        var route = Assert.Single(dialog.DestinationRouteItems);
        Assert.Equal("Orders", route.DestinationObjectName);
        var heard = new List<string>();
        dialog.PropertyChanged += (_, e) => heard.Add(e.PropertyName!);
        // Renaming a route must make the readiness hint announce a change.
        route.DestinationObjectName = "SalesOrders";
        Assert.Contains(nameof(dialog.DeployablesReadinessHint), heard);

        // Any preset but the current one; the edited route name has to outlive the switch.
        dialog.SelectedDestinationPreset = dialog.AvailableDestinationPresets.First(p => p != dialog.SelectedDestinationPreset);

        Assert.Equal("SalesOrders", Assert.Single(dialog.DestinationRouteItems).DestinationObjectName);
    }

    [Fact]
    public void The_readiness_title_and_hint_name_what_is_missing_and_follow_the_deployment_settings()
    {
        var dialog = new GenerateDeployablesViewModel { OutputFolder = Directory.CreateTempSubdirectory("dse-ready").FullName };
        var heard = new List<string>();
        dialog.PropertyChanged += (_, e) => heard.Add(e.PropertyName!);
        // With deployment on and nothing else set up, the dialog cannot generate, and both
        // readiness texts are announced.
        dialog.DeployAfterGeneration = true;
        Assert.False(dialog.CanGenerate);
        Assert.Subset(heard.ToHashSet(), new HashSet<string> { nameof(dialog.DeployablesReadinessTitle), nameof(dialog.DeployablesReadinessHint) });

        // Assignment runs right to left, so all three flags become false and no platform is
        // chosen.
        dialog.DeployAfterGeneration = dialog.TargetWindows = dialog.TargetLinux = false;
        Assert.Contains("platform", dialog.DeployablesReadinessHint);
        // Each step fixes the previous complaint, so the hint moves on in order: platform, then
        // runtime, then catalog objects.
        dialog.TargetLinux = true;
        dialog.RidLinuxX64 = false;
        Assert.Contains("runtime", dialog.DeployablesReadinessHint);
        dialog.RidLinuxX64 = true;
        dialog.HasSchemaCatalogSelections = false;
        Assert.Contains("catalog objects", dialog.DeployablesReadinessHint);

        dialog.DestinationRoutingEnabled = true;
        // A preset that cannot execute leaves routing impossible, so both texts ask for routing to
        // be turned off.
        dialog.SelectedDestinationPreset = dialog.AvailableDestinationPresets.First(p => !p.IsExecutable);
        Assert.All([dialog.DeployablesReadinessHint, dialog.DestinationRouteCapabilityHelpText], text => Assert.Contains("turn routing off", text));
        dialog.SelectedDestinationPreset = dialog.AvailableDestinationPresets.First(p => p.IsExecutable);
        // An executable preset clears that complaint, and the hint moves on to field mapping.
        Assert.Contains("field mapping", dialog.DeployablesReadinessHint);
    }

    [Fact]
    public void The_last_confirmed_choices_are_applied_when_the_dialog_opens_again()
    {
        var folder = Directory.CreateTempSubdirectory("dse-job").FullName;
        var confirmed = new GenerateDeployablesViewModel { OutputFolder = folder, MaxRowsPerObject = 42, GenerateExcel = false, RidLinuxArm64 = true, DestinationRoutingEnabled = true, EnableResumeFromCheckpoint = true };
        confirmed.SelectedDestinationPreset = confirmed.AvailableDestinationPresets.Last();
        // The confirmed choices are saved here, and a fresh dialog takes them back through
        // TryApplySavedConfiguration.
        Services.GenerateDeployablesJobConfigurationStore.Save(confirmed);

        var reopened = new GenerateDeployablesViewModel();
        Assert.True(Services.GenerateDeployablesJobConfigurationStore.TryApplySavedConfiguration(reopened));
        Assert.Equal((folder, 42, false, true, true), (reopened.OutputFolder, reopened.MaxRowsPerObject, reopened.GenerateExcel, reopened.RidLinuxArm64, reopened.EnableResumeFromCheckpoint));
        // The destination target system follows the preset chosen before saving.
        Assert.Equal(confirmed.DestinationTargetSystem, reopened.DestinationTargetSystem);
    }
}
