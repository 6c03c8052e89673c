/*
 * Describes one destination preset with a get-only target system, category, default object type,
 * badge and list of object types, and derives display text from them. IsExecutable asks
 * DataSourceRegistry about the target system. The capability label and help text branch on that
 * answer and look up localized strings and registry labels on every read. ToString returns
 * DisplayLabel.
 */
using System;
using System.Globalization;
using AppUpdates;

namespace DataSourceExplorer;

public sealed class DeployableDestinationPresetOption(
    string targetSystem,
    string category,
    string defaultObjectType,
    string badge,
    System.Collections.Generic.IReadOnlyList<string> objectTypes)
{
    public string TargetSystem { get; } = targetSystem;

    public string Category { get; } = category;

    public string DefaultObjectType { get; } = defaultObjectType;

    public string Badge { get; } = badge;

    public System.Collections.Generic.IReadOnlyList<string> ObjectTypes { get; } = objectTypes;

    public bool IsExecutable => DataSourceRegistry.IsExecutableDeploymentTarget(TargetSystem);

    public string WriterTechnologyLabel => DataSourceRegistry.GetTechnologyLabel(TargetSystem);

    /// <summary>
    /// Executable targets read as the localized prefix, a colon and the writer technology label;
    /// the rest get the draft-only text.
    /// </summary>
    public string CapabilityLabel => IsExecutable
        ? LocalizationManager.Instance[LocalizationKeys.DeployExport.PresetCapabilityExecutablePrefix] +
          ": " +
          WriterTechnologyLabel
        : LocalizationManager.Instance[LocalizationKeys.DeployExport.PresetCapabilityDraftOnly];

    /// <summary>
    /// Executable help is three lines joined by Environment.NewLine: general help, the technology
    /// with its generation method, and the certification level.
    /// </summary>
    public string CapabilityHelpText => IsExecutable
        ? string.Join(
            Environment.NewLine,
            LocalizationManager.Instance[LocalizationKeys.DeployExport.PresetCapabilityExecutableHelp],
            string.Format(
                CultureInfo.CurrentCulture,
                LocalizationManager.Instance[LocalizationKeys.DeployExport.PresetCapabilityMethodFormat],
                WriterTechnologyLabel,
                DataSourceRegistry.GetGenerationMethodLabel(TargetSystem)),
            string.Format(
                CultureInfo.CurrentCulture,
                LocalizationManager.Instance[LocalizationKeys.DeployExport.PresetCapabilityCertificationFormat],
                DataSourceRegistry.GetCertificationLevelLabel(TargetSystem)))
        : LocalizationManager.Instance[LocalizationKeys.DeployExport.PresetCapabilityDraftOnlyHelp];

    /// <summary>
    /// Target "Warehouse" with category "Sales" gives "Warehouse - Sales"; a blank category leaves
    /// just "Warehouse".
    /// </summary>
    public string DisplayLabel
        => string.IsNullOrWhiteSpace(Category)
            ? TargetSystem
            : TargetSystem + " - " + Category;

    public override string ToString() => DisplayLabel;
}
