/*
 * Generates a timestamped deployable set from a request and the selected catalog entries. The
 * files are written in a fixed order: preflight.log, schema-catalog.json with the optional
 * destination route, then the extractor's source and job.json. Next it runs dotnet publish once
 * for each runtime identifier, and finally writes README.md. Every step reports through Step,
 * which feeds both the log and the progress callback. RunAsync, the helper that runs the tools, is
 * shared with DeployableDeploymentService, which ships the packages this method returns.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DataSourceExplorer.Services;

/// <summary>
/// Builds a deployable set: a folder with a README, a preflight log, the schema catalog and one
/// extractor package per platform (dotnet publish of the extractor in Deployables/Extractor). Each
/// package copies the selected objects' rows to CSV and/or Excel when it runs.
/// </summary>
public sealed class DeployableGenerator
{
    /// <summary>
    /// Shared options, so every JSON file in the set is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Throws when a template is missing, a publish fails or the operation is cancelled. Any files
    /// written up to that point stay in the root folder.
    /// </summary>
    public async Task<DeployableGenerationResult> GenerateAsync(
        GenerateDeployablesRequest request,
        IReadOnlyList<CatalogSelectionItem> entries,
        Action<string>? log,
        IProgress<DeployableGenerationProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // Linux identifiers are also built when AWS or Azure is chosen, because those targets
        // containerize the Linux package. Duplicates are dropped without regard to case, so
        // win-x64, linux-x64 and LINUX-X64 give two builds.
        var rids = (request.TargetWindows ? request.WindowsRids : [])
            .Concat(request.TargetLinux || request.TargetAws || request.TargetAzure ? request.LinuxRids : [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var steps = new List<string>();
        // There are four fixed steps (preflight, catalog, source and README) plus one publish per
        // runtime identifier. For two identifiers the progress therefore runs from 1 to 6.
        var totalSteps = 4 + rids.Count;
        void Step(string message)
        {
            steps.Add(message);
            log?.Invoke(message);
            progress?.Report(new DeployableGenerationProgress(steps.Count, totalSteps, message));
        }

        // The folder is named after the local time to the second, and CreateDirectory does not
        // fail when the folder exists. Two runs in the same second therefore write into the same
        // folder.
        var root = Path.Combine(request.OutputFolder, "Deployables_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(root);

        // Null fields become empty strings or empty lists. A connection string is included only
        // when the request allows it and a saved one exists under the source's name.
        var objects = entries.Select(entry => new
        {
            DataSourceName = entry.DataSourceName ?? string.Empty,
            DataSourceType = entry.DataSourceType ?? string.Empty,
            Provider = ExtractorProvider(entry.DataSourceType),
            ConnectionString = request.IncludeConnectionStrings && request.ConnectionStringsByName.TryGetValue(entry.DataSourceName ?? string.Empty, out var cs) ? cs : null,
            TableKind = entry.TableKind ?? string.Empty,
            Schema = entry.Schema ?? string.Empty,
            Name = entry.Name ?? string.Empty,
            Fields = entry.Fields ?? []
        }).ToList();

        var preflight = new StringBuilder();
        preflight.AppendLine($"Deployable set generated {DateTimeOffset.Now:u}");
        preflight.AppendLine($"Platforms: {(rids.Count == 0 ? "none" : string.Join(", ", rids))}");
        // A MaxRowsPerObject of zero or less means all rows, for example "Output: CSV Excel; at
        // most 100 row(s) per object". When neither format is chosen, the output part before the
        // semicolon is empty.
        preflight.AppendLine($"Output: {(request.GenerateCsv ? "CSV " : "")}{(request.GenerateExcel ? "Excel" : "")}; {(request.MaxRowsPerObject > 0 ? $"at most {request.MaxRowsPerObject} row(s)" : "all rows")} per object");
        preflight.AppendLine($"Lineage: {request.EnableLineageArtifacts}; run lease: {request.EnableRunLease}; resume from checkpoint: {request.EnableResumeFromCheckpoint}; retries: {request.TransientRetryCount} x {request.TransientRetryDelayMs} ms");
        foreach (var obj in objects)
        {
            // There are three cases: the saved string was included, it exists but was left out, or
            // the source has no saved connection at all.
            var connection = obj.ConnectionString is not null ? "connection string included"
                : request.ConnectionStringsByName.ContainsKey(obj.DataSourceName) ? "connection string left out (set DSE_CONNECTION_ variable)"
                : "no saved connection";
            // The schema prefix appears only when the schema is not empty. An empty field list
            // stands for all fields.
            preflight.AppendLine($"- {obj.DataSourceName} ({obj.DataSourceType}) {(obj.Schema.Length > 0 ? obj.Schema + "." : "")}{obj.Name}: {(obj.Fields.Count == 0 ? "all fields" : obj.Fields.Count + " field(s)")}; {connection}");
        }
        if (request.DestinationRoute is not null)
            preflight.AppendLine($"Destination route: {request.DestinationRoute.TargetSystem} ({request.DestinationRoute.Objects.Count} object(s)); the package also writes the routed fields into the destination (destination-route.json).");
        var preflightPath = Path.Combine(root, "preflight.log");
        await File.WriteAllTextAsync(preflightPath, preflight.ToString(), cancellationToken);
        Step("Preflight checked " + objects.Count + " object(s).");

        var schemaCatalogPath = Path.Combine(root, "schema-catalog.json");
        // The catalog leaves out the provider and any connection string, and keeps only the
        // structural fields.
        await File.WriteAllTextAsync(schemaCatalogPath, JsonSerializer.Serialize(objects.Select(o => new { o.DataSourceName, o.DataSourceType, o.TableKind, o.Schema, o.Name, o.Fields }), Indented), cancellationToken);
        var project = Path.Combine(root, "src", "Extractor");
        Directory.CreateDirectory(project);
        if (request.DestinationRoute is not null)
        {
            // The route is cloned so that blanking its secrets does not change the request that
            // the caller still holds.
            var route = request.DestinationRoute.DeepClone();
            if (!request.IncludeConnectionStrings)
                route.ConnectionString = route.Password = string.Empty;
            // route.json for the extractor carries only what the extractor needs, with the
            // provider resolved from the target system. destination-route.json receives the whole
            // cloned route.
            var routeJson = JsonSerializer.Serialize(new { route.TargetSystem, Provider = ExtractorProvider(AppUpdates.DataSourceRegistry.GetDataSourceType(route.TargetSystem).ToString()), route.WriteMode, route.ConnectionString, route.Objects }, Indented);
            await File.WriteAllTextAsync(Path.Combine(root, "destination-route.json"), JsonSerializer.Serialize(route, Indented), cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(project, "route.json"), routeJson, cancellationToken);
        }
        Step("Schema catalog written.");

        // The templates are copied unchanged. Only job.json and route.json differ from one set to
        // the next.
        await File.WriteAllTextAsync(Path.Combine(project, "Extractor.csproj"), ReadTemplate("Extractor.csproj.template"), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(project, "Program.cs"), ReadTemplate("Program.cs.template"), cancellationToken);
        // job.json is what the package reads when it runs. Its objects carry each provider and any
        // connection string that was included.
        await File.WriteAllTextAsync(Path.Combine(project, "job.json"), JsonSerializer.Serialize(new
        {
            Objects = objects,
            request.MaxRowsPerObject,
            request.GenerateCsv,
            request.GenerateExcel,
            request.EnableLineageArtifacts,
            request.EnableRunLease,
            request.EnableResumeFromCheckpoint,
            request.TransientRetryCount,
            request.TransientRetryDelayMs
        }, Indented), cancellationToken);
        Step("Extractor source written.");

        var artifacts = new List<DeployableGenerationArtifact>();
        // Publishes run one after another as framework-dependent builds. A non-zero exit from
        // dotnet throws, and the remaining identifiers are not built.
        foreach (var rid in rids)
        {
            var output = Path.Combine(root, "packages", rid);
            await RunAsync("dotnet", ["publish", Path.Combine(project, "Extractor.csproj"), "-c", "Release", "-r", rid, "--self-contained", "false", "-o", output, "--nologo"], log, cancellationToken);
            // Windows identifiers get Extractor.exe as the launcher, and all other identifiers get
            // the extensionless Extractor.
            var launcher = Path.Combine(output, rid.StartsWith("win", StringComparison.OrdinalIgnoreCase) ? "Extractor.exe" : "Extractor");
            artifacts.Add(new DeployableGenerationArtifact { DisplayName = "Extractor (" + rid + ")", OutputPath = output, LaunchPath = launcher });
            Step("Package built for " + rid + ".");
        }

        var readme = new StringBuilder();
        readme.AppendLine("# Deployable set");
        readme.AppendLine();
        readme.AppendLine($"Generated {DateTimeOffset.Now:u} for {objects.Count} object(s). `preflight.log` lists them and what was checked; `schema-catalog.json` holds their fields.");
        readme.AppendLine();
        readme.AppendLine("## Packages");
        foreach (var artifact in artifacts)
            readme.AppendLine($"- `{Path.GetRelativePath(root, artifact.OutputPath)}`: run `{Path.GetFileName(artifact.LaunchPath)}` (the .NET 10 runtime is needed).");
        // With no package built, the README explains how to publish one by hand.
        if (artifacts.Count == 0)
            readme.AppendLine("- none: no platform was chosen. Build one with `dotnet publish src/Extractor -r <rid>`.");
        readme.AppendLine();
        readme.AppendLine("## Running");
        readme.AppendLine("The package reads `job.json` beside it and writes to the folder named by `DSE_RESULTS_DIR`, else `results` beside it:");
        readme.AppendLine("one CSV and/or Excel file per object, `lineage.json`, `checkpoint.json` and `run-summary.json`.");
        readme.AppendLine("A source's connection string may be given as `DSE_CONNECTION_<SOURCE NAME>` (letters and digits, others as `_`, upper case).");
        if (request.DestinationRoute is not null)
            readme.AppendLine("The routed fields are also written into the destination's tables (`route.json`); its connection string may be given as `DSE_DESTINATION_CONNECTION`.");
        var readmePath = Path.Combine(root, "README.md");
        await File.WriteAllTextAsync(readmePath, readme.ToString(), cancellationToken);
        Step("README written.");

        return new DeployableGenerationResult
        {
            RootPath = root,
            ReadmePath = readmePath,
            PreflightLogPath = preflightPath,
            SchemaCatalogPath = schemaCatalogPath,
            Steps = steps,
            Artifacts = artifacts
        };
    }

    /// <summary>
    /// The reader the extractor uses for a source type. The type is matched as the enum value, so
    /// every spelling of it (SQLServer, Mssql, Odbc, ...) reaches the same reader.
    /// </summary>
    private static string ExtractorProvider(string? dataSourceType) =>
        !Enum.TryParse<DataSourceType>(dataSourceType, ignoreCase: true, out var type) ? string.Empty : type switch
        {
            DataSourceType.SQLite => "sqlite",
            DataSourceType.PostgreSql => "postgresql",
            DataSourceType.MySql or DataSourceType.MariaDb => "mysql",
            DataSourceType.SqlServer or DataSourceType.AzureSqlDatabase or DataSourceType.AzureSqlManagedInstance => "sqlserver",
            DataSourceType.OdbcGeneric or DataSourceType.OdbcDsn => "odbc",
            DataSourceType.FileSystem => "filesystem",
            _ => string.Empty
        };

    /// <summary>
    /// Templates are embedded resources named DataSourceExplorer.Deployables.&lt;name&gt;. A
    /// missing one throws before anything is published.
    /// </summary>
    private static string ReadTemplate(string name)
    {
        using var stream = typeof(DeployableGenerator).Assembly.GetManifestResourceStream("DataSourceExplorer.Deployables." + name)
            ?? throw new InvalidOperationException("The extractor template " + name + " is missing from the app.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Runs a tool with the given input, passing its output to the log and returning it; a non-zero exit code throws.</summary>
    internal static async Task<string> RunAsync(string fileName, IEnumerable<string> arguments, Action<string>? log, CancellationToken cancellationToken, string? input = null)
    {
        // Standard input is redirected only when there is input to send. Output is always captured
        // so it can be returned and logged.
        var startInfo = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input is not null, UseShellExecute = false };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = startInfo };
        var output = new StringBuilder();
        // Blank lines are dropped. Standard output is both returned and logged, while standard
        // error is only logged.
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) { output.AppendLine(e.Data); log?.Invoke(e.Data); } };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) log?.Invoke(e.Data); };
        try
        {
            // A tool that cannot be started, for example one that is not installed, surfaces as
            // InvalidOperationException just like a failed run.
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException(fileName + " could not be started: " + ex.Message, ex);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (input is not null)
        {
            // Closing standard input after writing signals the end of input, which tools that read
            // to the end, such as docker login --password-stdin, wait for.
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the tool and its child processes are killed before the exception is
            // rethrown, so no build keeps running afterwards.
            process.Kill(entireProcessTree: true);
            throw;
        }
        // Callers depend on this exception. The AWS repository check in the deployment service
        // uses it to detect a missing repository.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{fileName} {string.Join(' ', startInfo.ArgumentList)} ended with exit code {process.ExitCode}.");
        return output.ToString();
    }
}
