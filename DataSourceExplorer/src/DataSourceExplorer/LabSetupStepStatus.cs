namespace DataSourceExplorer;

/// <summary>The state of one step of the lab setup checklist.</summary>
public enum LabSetupStepStatus
{
    Pending,
    Running,
    Passed,
    Failed,
    Skipped,
    Warning
}
