/*
 * Builds a five-row SQLite shop database and a folder source holding a nested file, then generates
 * deployable packages that also route the orders' customers into a uniquely named PostgreSQL
 * table. The Linux package is then run as a separate dotnet process, and the test checks its CSV,
 * lineage and routed rows, the run results view, a second run past a leftover lease, a capped
 * rerun, and a Windows deployment to a path. RunPackage starts the package with DSE_RESULTS_DIR
 * pointing at the results folder. SyncProgress makes the progress list complete once generation
 * returns. Routed reads the routed table back from PostgreSQL.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using DataSourceExplorer.Services;
using Microsoft.Data.Sqlite;

namespace DataSourceExplorer.App.Tests;

/// <summary>A deployable set generated for a SQLite source routed into PostgreSQL and a folder's nested file, its package run, and its deployment to a path.</summary>
public class DeployableGeneratorTests
{
    /// <summary>
    /// A non-null DSE_TEST_POSTGRES replaces the local default server.
    /// </summary>
    private static readonly string Postgres = Environment.GetEnvironmentVariable("DSE_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=dse;Password=dse;Database=dse";

    private static (int ExitCode, string Output) RunPackage(string packageFolder, string resultsFolder)
    {
        // Starts the package's Extractor.dll through the dotnet host and captures both output
        // streams.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(packageFolder, "Extractor.dll")]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["DSE_RESULTS_DIR"] = resultsFolder;
        using var process = Process.Start(start)!;
        // Both streams are joined so a failed run's assertion message shows everything the package
        // printed.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        // Output is read to its end before waiting, and ExitCode is only readable after the
        // process has exited.
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public async Task The_package_extracts_all_or_capped_rows_replaces_its_routed_rows_resumes_past_a_stale_lease_and_deploys_to_a_path()
    {
        var work = Directory.CreateTempSubdirectory("dse-deployables").FullName;
        var database = Path.Combine(work, "shop.db");
        using (var connection = new SqliteConnection("Data Source=" + database))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // 'Bo, Jr.' holds a comma, so the CSV must quote it. The ids come out as 1 to 5 in
            // insert order.
            command.CommandText = "CREATE TABLE orders (id INTEGER PRIMARY KEY, customer TEXT, total REAL); " +
                                  "INSERT INTO orders (customer, total) VALUES ('Ann', 10.5), ('Bo, Jr.', 20), ('Cy', 30), ('Di', 40), ('Ed', 50);";
            command.ExecuteNonQuery();
        }
        // Drops pooled SQLite connections so none of them keeps the database file open while the
        // package works on it.
        SqliteConnection.ClearAllPools();
        // A fresh table name per run keeps the routed rows apart from other runs on the same
        // server.
        var routedTable = "routed_orders_" + Guid.NewGuid().ToString("N");
        // MaxRowsPerObject 0 exports every row (5 in the first run). Replace-clear empties the
        // routed table on each run, which is why the capped run leaves exactly three buyers. Only
        // customer is mapped, into the buyer column.
        var request = new GenerateDeployablesRequest
        {
            OutputFolder = work,
            TargetWindows = true,
            TargetLinux = true,
            GenerateExcel = true,
            IncludeConnectionStrings = true,
            MaxRowsPerObject = 0,
            EnableResumeFromCheckpoint = true,
            ConnectionStringsByName = new(StringComparer.OrdinalIgnoreCase) { ["Shop"] = "Data Source=" + database },
            DestinationRoute = new DeployableDestinationRouteDefinition
            {
                Enabled = true,
                TargetSystem = AppUpdates.DataSourceRegistry.Presets.First(preset => preset.DataSourceType == DataSourceType.PostgreSql).Name,
                ConnectionString = Postgres,
                WriteMode = AppUpdates.DataSourceRegistry.WriteModeReplaceClear,
                Objects = { new() { DestinationObjectName = routedTable, Mappings = { new() { DataSourceName = "Shop", SourceObject = "orders", SourceField = "customer", DestinationField = "buyer" } } } }
            }
        };
        // Two fields, which the preflight log reports as "2 field(s)".
        var entries = new List<CatalogSelectionItem> { new() { DataSourceName = "Shop", DataSourceType = "SQLite", TableKind = "Table", Name = "orders", Fields = ["customer", "total"] } };
        // A folder source's nested file beside a same-named root file, selected in the main window as the catalog keeps it.
        var files = Directory.CreateDirectory(Path.Combine(work, "files", "2024")).Parent!.FullName;
        File.WriteAllText(Path.Combine(files, "x.csv"), "id\nroot\n");
        File.WriteAllText(Path.Combine(files, "2024", "x.csv"), "id\nnested\n");
        var folderName = "Files" + Guid.NewGuid().ToString("N");
        request.ConnectionStringsByName[folderName] = "folder:" + files;
        var vm = new MainViewModel();
        vm.RootNodes.Add(vm.SelectedNode = new DataSourceNodeViewModel(new DataSourceNode { DisplayName = folderName, Type = DataSourceType.FileSystem, Kind = NodeKinds.DataSource, ConnectionString = "folder:" + files }, null));
        var connector = new ConnectorRegistry().Resolve(DataSourceType.FileSystem, "folder:" + files)!;
        // Of the two x.csv tables, only the nested one has schema "2024".
        vm.SelectedTable = Assert.Single(await connector.ListTablesAsync("folder:" + files), table => table.Schema == "2024");
        // Stores the nested file's columns as the selection, which CatalogStore.Load reads back on
        // the next line.
        vm.SetCatalogSelectionForCurrentObject(await connector.ListColumnsAsync("folder:" + files, vm.SelectedTable));
        entries.Add(Assert.Single(CatalogStore.Load(), entry => entry.DataSourceName == folderName));
        var progress = new List<DeployableGenerationProgress>();

        var result = await new DeployableGenerator().GenerateAsync(request, entries, null, new SyncProgress(progress.Add));

        Assert.All(new[] { result.ReadmePath, result.PreflightLogPath, result.SchemaCatalogPath }, path => Assert.True(File.Exists(path)));
        Assert.Contains("Shop (SQLite) orders: 2 field(s); connection string included", File.ReadAllText(result.PreflightLogPath));
        // The last progress report must reach 100 percent.
        Assert.Equal(100, progress[^1].Percent);
        var linux = Assert.Single(result.Artifacts, a => a.OutputPath.EndsWith("linux-x64"));

        var results = Path.Combine(work, "results");
        var first = RunPackage(linux.OutputPath, results);
        Assert.True(first.ExitCode == 0, first.Output);
        // The header holds the two selected fields, and the comma-holding name is quoted.
        Assert.Equal(["customer,total", "Ann,10.5", "\"Bo, Jr.\",20", "Cy,30", "Di,40", "Ed,50"], File.ReadAllLines(Path.Combine(results, "Shop_orders.csv")));
        Assert.Contains("\"Rows\": 5", File.ReadAllText(Path.Combine(results, "lineage.json")));
        Assert.Equal("Ann|Bo, Jr.|Cy|Di|Ed", await Routed());
        // The nested file's output name carries its folder ("_2024_") and its extension ("_csv").
        Assert.Equal(["id", "nested"], File.ReadAllLines(Path.Combine(results, folderName + "_2024_x_csv.csv")));
        // The run results window lists the run's files with their type and size, and a macro workbook's sheets as a workbook's.
        using (var workbook = new XLWorkbook(Path.Combine(results, "Shop_orders.xlsx")))
            workbook.SaveAs(Path.Combine(results, "Shop_orders.xlsm"));
        var resultsView = new DeployableRunResultsViewModel(results);
        var listed = resultsView.Files;
        // Each listed file is small enough that its size text ends in B or KB.
        Assert.Equal([("CSV", true), ("Excel workbook", true), ("CSV", true), ("Excel macro workbook", true), ("Excel workbook", true)], listed.Select(f => (f.FileType, f.SizeText.EndsWith(" B") || f.SizeText.EndsWith(" KB"))));
        var macro = listed.Single(f => f.DisplayName == "Shop_orders.xlsm");
        // The copied workbook keeps one sheet whose row count matches the five source rows.
        Assert.Equal(("Shop_orders", 5), (Assert.Single(macro.Sheets).Name, macro.Sheets[0].RowCount));
        Assert.Contains("Bo, Jr.", macro.PreviewText);
        var raised = new List<string?>();
        resultsView.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        File.Delete(macro.FilePath);
        // Reloading after the delete must raise change notices for both count texts.
        resultsView.LoadFiles();
        Assert.Contains(nameof(resultsView.ResultFilesCountText), raised);
        Assert.Contains(nameof(resultsView.ResultTypesCountText), raised);
        // A leftover lease file stands for a run that was killed. The next run must still finish.
        File.WriteAllText(Path.Combine(results, "run.lease"), "left by a killed run");
        var second = RunPackage(linux.OutputPath, results);
        Assert.Equal(0, second.ExitCode);
        // With resume enabled, the orders already written to this results folder are skipped.
        Assert.Contains("Skipped Shop//orders", second.Output);
        var job = Path.Combine(linux.OutputPath, "job.json");
        // Caps the package's own job file at 3 rows. A new results folder keeps the checkpoint
        // from skipping the object.
        File.WriteAllText(job, File.ReadAllText(job).Replace("\"MaxRowsPerObject\": 0", "\"MaxRowsPerObject\": 3"));
        Assert.Equal(0, RunPackage(linux.OutputPath, Path.Combine(work, "results2")).ExitCode);
        // Rows 1 to 3 replace the five routed earlier.
        Assert.Equal("Ann|Bo, Jr.|Cy", await Routed());

        var target = Path.Combine(work, "deployed");
        var deployment = await DeployableDeploymentService.DeployAsync(result, new DeployableDeploymentOptions { Enabled = true, DeployWindows = true, WindowsPath = target }, null);
        Assert.True(deployment.Success, string.Join("; ", deployment.Messages));
        // Deployment puts the generated root folder, with its win-x64 package, under the target
        // path.
        Assert.True(File.Exists(Path.Combine(target, Path.GetFileName(result.RootPath), "win-x64", "Extractor.exe")));

        async Task<object?> Routed()
        {
            await using var destination = new Npgsql.NpgsqlConnection(Postgres);
            await destination.OpenAsync();
            // The table name is quoted as a PostgreSQL identifier. string_agg sorts the buyers, so
            // the result does not depend on insert order.
            await using var routed = new Npgsql.NpgsqlCommand($"SELECT string_agg(buyer, '|' ORDER BY buyer) FROM \"{routedTable}\"", destination);
            return await routed.ExecuteScalarAsync();
        }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which may post reports to a synchronization context later, this
    /// calls the callback at once. That is why progress[^1] is already final when GenerateAsync
    /// returns.
    /// </summary>
    private sealed class SyncProgress(Action<DeployableGenerationProgress> report) : IProgress<DeployableGenerationProgress>
    {
        public void Report(DeployableGenerationProgress value) => report(value);
    }
}
