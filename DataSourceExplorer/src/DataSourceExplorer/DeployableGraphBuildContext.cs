/*
 * Bundles what one build pass works from: output folder, catalog path, schema selections, output
 * targets and result files. An optional run summary and its path may stay null.
 */
using System.Collections.Generic;
using System.IO;
using DataSourceExplorer;

namespace DataSourceExplorer;

internal sealed class DeployableGraphBuildContext
{
    public required string ResultsOutputFolder { get; init; }
    public required string SchemaCatalogPath { get; init; }
    public string? RunSummaryPath { get; init; }
    public string? OutputTargetsPath { get; init; }
    public required List<DeployableSchemaSelectionModel> Selections { get; init; }
    public required List<OutputTargetDefinition> OutputTargets { get; init; }
    public required List<FileInfo> ResultFiles { get; init; }
    public DeployableRunSummaryModel? RunSummary { get; init; }
}
