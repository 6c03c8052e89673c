/*
 * Wraps one saved OutputTargetDefinition for the dialog's lists. TargetSystem, DisplayLabel and
 * TargetSystemBadge read through to it on every access rather than copying values at construction.
 */
namespace DataSourceExplorer;

/// <summary>A saved output target chosen for a deployable run.</summary>
public sealed class DeployableTargetSelectionViewModel : ViewModelBase
{
    public DeployableTargetSelectionViewModel(OutputTargetDefinition target)
    {
        Target = target;
    }

    public OutputTargetDefinition Target { get; }
    public string TargetSystem => Target.TargetSystem;
    public string DisplayLabel => Target.DisplayLabel;
    public string TargetSystemBadge => Target.TargetSystemBadge;
}
