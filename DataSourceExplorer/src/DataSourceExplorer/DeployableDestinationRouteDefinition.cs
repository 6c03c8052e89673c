/*
 * Holds one destination route's editable settings: an on/off flag, the target system and category,
 * a write mode, connection details and credentials, and a list of per-object routes. The write
 * mode starts as the per-object constant. Every string starts empty rather than null, so callers
 * can read them without null checks.
 */
using System.Collections.Generic;
using System.Linq;
using Developer_Environment;

namespace DataSourceExplorer;

public sealed class DeployableDestinationRouteDefinition
{
    public bool Enabled { get; set; }

    public string TargetSystem { get; set; } = string.Empty;

    public string TargetCategory { get; set; } = string.Empty;

    public string WriteMode { get; set; } = ESBConstants.DeployableWriteModePerObject;

    public string InstanceName { get; set; } = string.Empty;

    public string Host { get; set; } = string.Empty;

    public string Port { get; set; } = string.Empty;

    public string Database { get; set; } = string.Empty;

    public string ConnectionString { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public List<DeployableDestinationObjectRouteDefinition> Objects { get; set; } = new();

    /// <summary>
    /// Builds an independent copy. Strings and the bool are copied as-is. Objects becomes a new
    /// list filled from each entry's own DeepClone, so adding or removing routes on the copy leaves
    /// the original's list untouched.
    /// </summary>
    public DeployableDestinationRouteDefinition DeepClone()
    {
        return new DeployableDestinationRouteDefinition
        {
            Enabled = Enabled,
            TargetSystem = TargetSystem,
            TargetCategory = TargetCategory,
            WriteMode = WriteMode,
            InstanceName = InstanceName,
            Host = Host,
            Port = Port,
            Database = Database,
            ConnectionString = ConnectionString,
            Username = Username,
            Password = Password,
            Objects = Objects.Select(value => value.DeepClone()).ToList()
        };
    }
}
