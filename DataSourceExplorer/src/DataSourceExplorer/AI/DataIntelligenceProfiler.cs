/*
 * Profiles a set of selected data-source tree nodes and turns the result into an architecture and
 * migration plan. AnalyzeAsync flattens and de-duplicates the selected nodes, then profiles each
 * source in turn through a connector resolved from the ConnectorRegistry, falling back to the
 * node's own tree metadata when the connector yields no objects. The finished profiles feed three
 * passes: pairwise cross-source overlap scoring built on token sets and Jaccard ratios, a weighted
 * scoring of architecture families from source-type and field ratios, and a fixed list of
 * migration steps that embeds the first two results. The registry is the only instance state;
 * apart from AnalyzeAsync and ProfileSourceAsync every helper is static and works only on the
 * values passed in. Progress is reported at fixed percentages along the way.
 */
using DataSourceExplorer.Services;
using System.Threading;
using ResourceStrings = Localization.ResourceStrings;

namespace DataSourceExplorer.AI;

/// <summary>
/// Each AnalyzeAsync call builds its own profile and finding lists; the connector registry is the
/// only state kept between calls.
/// </summary>
public sealed class DataIntelligenceProfiler
{
    /// <summary>
    /// Upper bound on distinct sources profiled per analysis; distinct selections past the 48th are
    /// dropped in selection order.
    /// </summary>
    private const int MaxSources = 48;
    /// <summary>
    /// Per-source cap on objects, taken from a connector's table list or from the tree fallback
    /// alike.
    /// </summary>
    private const int MaxObjectsPerSource = 48;
    /// <summary>
    /// Per-object cap on fields, applied to connector columns and to column nodes from the tree
    /// alike.
    /// </summary>
    private const int MaxFieldsPerObject = 96;
    /// <summary>
    /// Caps the number of objects, not pairs, entering the overlap pass; objects are taken in
    /// profile order, so with 520 objects up to 520 × 519 / 2 = 134,940 pairs are scored and
    /// objects of later sources may be left out entirely.
    /// </summary>
    private const int MaxOverlapComparisons = 520;
    /// <summary>
    /// Length cap for the high-confidence Overlaps list after sorting by score.
    /// </summary>
    private const int MaxOverlapFindings = 80;
    /// <summary>
    /// Length cap for the wider OverlapCandidates list, which is drawn from a pool that also holds
    /// every high finding.
    /// </summary>
    private const int MaxTopOverlapCandidates = 120;
    /// <summary>
    /// Combined score at which a pair counts as a high overlap; exact-identity pairs are included
    /// below it as well.
    /// </summary>
    private const double HighOverlapThreshold = 0.54;
    /// <summary>
    /// Lower combined score for keeping a pair as a candidate; pairs under it can still be kept by
    /// the name, schema or key signals tested in BuildOverlapFindings.
    /// </summary>
    private const double CandidateOverlapThreshold = 0.28;

    /// <summary>
    /// Resolves a connector from a source type and connection string; read only in
    /// ProfileSourceAsync.
    /// </summary>
    private readonly ConnectorRegistry _connectors;

    public DataIntelligenceProfiler(ConnectorRegistry connectors)
    {
        _connectors = connectors;
    }

    /// <summary>
    /// Sources are profiled one after another, each on a thread-pool task, with the token checked
    /// before each one; the overlap, architecture and step passes then run on the finished
    /// profiles. Null roots, null entries and a selection with no data-source nodes all end in the
    /// early result with empty lists.
    /// </summary>
    public async Task<AiAnalysisResult> AnalyzeAsync(IEnumerable<DataSourceNodeViewModel?> roots, IProgress<AiProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Each root contributes its whole subtree, so selecting a parent node picks up every
        // data-source node below it. Nodes sharing a BuildTargetKey, compared ignoring case,
        // collapse to the first one met; GroupBy keeps first-seen order, and only the first
        // MaxSources groups survive.
        var selectedSources = (roots ?? [])
            .SelectMany(x => x is null ? [] : Flatten(x.Model))
            .Where(DataSourceNodeViewModel.IsDataSourceNode)
            .Where(x => x.Type != DataSourceType.None)
            .GroupBy(x => BuildTargetKey(x), StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .Take(MaxSources)
            .ToList();

        var profiles = new List<AiSourceProfile>();
        // With nothing to profile, the report jumps straight to 100 and BuildArchitecture takes
        // its empty-list branch, giving a zero-confidence recommendation with no destinations.
        if (selectedSources.Count == 0)
        {
            progress?.Report(new AiProgress { Percent = 100, Message = "No sources selected." });
            return new AiAnalysisResult
            {
                Sources = profiles,
                Overlaps = [],
                OverlapCandidates = [],
                Architecture = BuildArchitecture(profiles),
                MigrationSteps = BuildMigrationSteps(profiles, [], BuildArchitecture(profiles))
            };
        }

        for (var i = 0; i < selectedSources.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = selectedSources[i];
            // Spreads profiling over roughly 5 to 63 percent: with 4 sources, i = 3 gives 5 +
            // round(0.75 × 58) = 5 + 44 = 49. Under the 48-source cap the last source reports at
            // most 62, leaving room for the fixed 68, 82, 92 and 100 steps.
            var sourcePercent = 5 + (int)Math.Round(i / (double)Math.Max(1, selectedSources.Count) * 58);
            progress?.Report(new AiProgress { Percent = sourcePercent, Message = $"Profiling {source.DisplayName} ({i + 1}/{selectedSources.Count})..." });
            // Each profile is awaited before the next iteration starts, so sources are never
            // profiled in parallel and profiles keep selection order, which later decides which
            // objects fit under MaxOverlapComparisons.
            profiles.Add(await Task.Run(() => ProfileSourceAsync(source, cancellationToken), cancellationToken).ConfigureAwait(false));
        }

        progress?.Report(new AiProgress { Percent = 68, Message = "Scoring overlap candidates..." });
        // Both lists come from one pairwise pass; every high overlap is also put in the candidate
        // pool before each list is sorted and cut.
        var (overlaps, overlapCandidates) = BuildOverlapFindings(profiles);
        progress?.Report(new AiProgress { Percent = 82, Message = "Building split recommendation..." });
        // The architecture does not read the overlap findings; only the migration steps use both.
        var architecture = BuildArchitecture(profiles);
        progress?.Report(new AiProgress { Percent = 92, Message = "Generating migration plan..." });
        var steps = BuildMigrationSteps(profiles, overlaps, architecture);
        progress?.Report(new AiProgress { Percent = 100, Message = "AI planning complete." });

        return new AiAnalysisResult
        {
            Sources = profiles,
            Overlaps = overlaps,
            OverlapCandidates = overlapCandidates,
            Architecture = architecture,
            MigrationSteps = steps
        };
    }

    /// <summary>
    /// Builds one source's profile. Connector metadata is tried first when a connection string is
    /// set and a connector resolves; if that yields no objects for any reason, table nodes under
    /// the source in the tree are used instead. ProfileNote records which path produced the
    /// objects.
    /// </summary>
    private async Task<AiSourceProfile> ProfileSourceAsync(DataSourceNode source, CancellationToken cancellationToken)
    {
        var connectionString = source.ConnectionString?.Trim() ?? string.Empty;
        // A blank or whitespace connection string skips resolution; the trimmed value is what the
        // connector receives later.
        var connector = string.IsNullOrWhiteSpace(connectionString) ? null : _connectors.Resolve(source.Type, connectionString);
        var profile = new AiSourceProfile
        {
            SourceName = source.DisplayName,
            SourceType = source.Type,
            ConnectorName = connector?.Name ?? string.Empty,
            ConnectionConfigured = !string.IsNullOrWhiteSpace(connectionString)
        };

        if (connector is not null && !string.IsNullOrWhiteSpace(connectionString))
        {
            // This catch takes every exception from listing, including the cancellation raised by
            // the check inside the loop, logs it and keeps any objects added before it;
            // AnalyzeAsync checks the token again before the next source.
            try
            {
                var tables = await connector.ListTablesAsync(connectionString).ConfigureAwait(false);
                // Only the first MaxObjectsPerSource tables get a column call; the full count is
                // still used for the note below.
                foreach (var table in tables.Take(MaxObjectsPerSource))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    IReadOnlyList<ColumnInfo> columns;
                    // A column-listing failure is confined to its table: the object is still
                    // recorded, with no fields.
                    try
                    {
                        columns = await connector.ListColumnsAsync(connectionString, table).ConfigureAwait(false);
                    }
                    catch
                    {
                        columns = [];
                    }

                    profile.Objects.Add(new AiObjectProfile
                    {
                        Name = table.Name,
                        Schema = table.Schema ?? string.Empty,
                        Kind = string.IsNullOrWhiteSpace(table.Kind) ? "Table" : table.Kind,
                        Fields = columns.Take(MaxFieldsPerObject).Select(ToField).ToList()
                    });
                }

                // Compares against the full table count, so with 60 tables the note reads "Showing
                // first 48 of 60 objects."
                profile.ProfileNote = tables.Count > MaxObjectsPerSource
                    ? $"Showing first {MaxObjectsPerSource} of {tables.Count} objects."
                    : "Connector metadata profiled.";
            }
            catch (Exception ex)
            {
                // This note replaces any earlier one; the fallback below appends to it when tree
                // metadata supplies objects.
                AppLog.Error("DataIntelligenceProfiler.ProfileSource failed", ex, "Source={Source}", source.DisplayName);
                profile.ProfileNote = "Connector metadata is unavailable in this environment.";
            }
        }

        // Runs when the connector path was skipped, failed before adding objects, or listed no
        // tables; connector objects and tree objects are never mixed in one profile.
        if (profile.Objects.Count == 0)
        {
            // BuildFromTreeNode is lazy, so Take stops the tree walk once MaxObjectsPerSource
            // tables are found. A note already set by the connector path gets " Fallback tree
            // metadata was used." appended; an empty note becomes "Profiled from selected tree
            // metadata."
            profile.Objects.AddRange(BuildFromTreeNode(source).Take(MaxObjectsPerSource));
            if (profile.Objects.Count > 0)
                profile.ProfileNote = string.IsNullOrWhiteSpace(profile.ProfileNote) ? "Profiled from selected tree metadata." : profile.ProfileNote + " Fallback tree metadata was used.";
        }

        // Reached only when no connector pass ran and the tree had no table nodes, since every
        // connector path sets a note.
        if (profile.Objects.Count == 0 && string.IsNullOrWhiteSpace(profile.ProfileNote))
            profile.ProfileNote = "No objects could be profiled.";

        return profile;
    }

    /// <summary>
    /// Maps one connector column to a field profile. References becomes "Table.Column" whenever a
    /// referenced table is given, with the column part appended whatever its value, unlike
    /// BuildReference, which drops the dot when the column is blank.
    /// </summary>
    private static AiFieldProfile ToField(ColumnInfo column)
    {
        return new AiFieldProfile
        {
            Name = column.Name,
            DataType = column.DataType ?? string.Empty,
            IsNullable = column.IsNullable,
            IsPrimaryKey = column.IsPrimaryKey,
            IsForeignKey = column.IsForeignKey,
            References = string.IsNullOrWhiteSpace(column.ReferencesTable) ? string.Empty : $"{column.ReferencesTable}.{column.ReferencesColumn}"
        };
    }

    /// <summary>
    /// Yields a profile for each Table-kind node anywhere in the source's subtree, in depth-first
    /// order, including the source node itself if it is a table. Fields are the Column-kind nodes
    /// at any depth under that table node.
    /// </summary>
    private static IEnumerable<AiObjectProfile> BuildFromTreeNode(DataSourceNode source)
    {
        foreach (var child in Flatten(source))
        {
            if (!string.Equals(child.Kind, NodeKinds.Table, StringComparison.OrdinalIgnoreCase))
                continue;

            // Schema and kind come from the node's property bag; a missing ObjectKind falls back
            // to the subtitle and, when that is blank, to "Table".
            var schema = child.Properties.TryGetValue("Schema", out var schemaValue) ? schemaValue ?? string.Empty : string.Empty;
            var kind = child.Properties.TryGetValue("ObjectKind", out var kindValue) ? kindValue : child.Subtitle;
            // Flatten includes the table node itself, but the Column filter drops it; a column
            // nested under a deeper Table node is counted for both tables.
            var fields = Flatten(child)
                .Where(x => string.Equals(x.Kind, NodeKinds.Column, StringComparison.OrdinalIgnoreCase))
                .Take(MaxFieldsPerObject)
                .Select(field => new AiFieldProfile
                {
                    Name = field.DisplayName,
                    DataType = GetProperty(field, "DataType", field.Subtitle),
                    IsNullable = GetBool(field, "Nullable"),
                    IsPrimaryKey = GetBool(field, "PK"),
                    IsForeignKey = GetBool(field, "FK"),
                    References = BuildReference(field)
                })
                .ToList();

            // ObjectName, when set and not blank, is preferred over the display label; overlap
            // scoring tokenizes this value.
            yield return new AiObjectProfile
            {
                Name = child.Properties.TryGetValue("ObjectName", out var objectName) && !string.IsNullOrWhiteSpace(objectName) ? objectName : child.DisplayName,
                Schema = schema ?? string.Empty,
                Kind = string.IsNullOrWhiteSpace(kind) ? "Table" : kind,
                Fields = fields
            };
        }
    }

    /// <summary>
    /// Returns the property only when it exists and is not blank, so a column's DataType property
    /// takes priority over its subtitle.
    /// </summary>
    private static string GetProperty(DataSourceNode node, string key, string fallback)
    {
        return node.Properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    private static bool GetBool(DataSourceNode node, string key)
    {
        // Only "Yes" (as the tree writes it), "true" or "1", in any case, counts as true. Any
        // other value, or a missing key, is false.
        return node.Properties.TryGetValue(key, out var value)
               && (string.Equals(value, "Yes", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds "Table.Column" from the node's reference properties, just "Table" when the column is
    /// blank, and an empty string when no referenced table is set.
    /// </summary>
    private static string BuildReference(DataSourceNode node)
    {
        node.Properties.TryGetValue("ReferencesTable", out var referencesTable);
        node.Properties.TryGetValue("ReferencesColumn", out var referencesColumn);
        if (string.IsNullOrWhiteSpace(referencesTable)) return string.Empty;
        return string.IsNullOrWhiteSpace(referencesColumn) ? referencesTable : $"{referencesTable}.{referencesColumn}";
    }

    /// <summary>
    /// Depth-first pre-order walk: the node itself always comes first, then each child's subtree in
    /// order, so callers must filter by kind to skip the starting node.
    /// </summary>
    private static IEnumerable<DataSourceNode> Flatten(DataSourceNode node)
    {
        yield return node;
        foreach (var child in node.Children)
            foreach (var nested in Flatten(child))
                yield return nested;
    }

    /// <summary>
    /// Key used to merge duplicate selections: type, display name and a hex fingerprint of the
    /// connection string. String hash codes vary between process runs in .NET, so the key only
    /// compares nodes within one analysis. A blank connection string gives an empty fingerprint, so
    /// such nodes merge on type and name alone.
    /// </summary>
    private static string BuildTargetKey(DataSourceNode node)
    {
        var connectionFingerprint = string.IsNullOrWhiteSpace(node.ConnectionString)
            ? ""
            : node.ConnectionString.GetHashCode(StringComparison.Ordinal).ToString("X8");
        return $"{node.Type}|{node.DisplayName}|{connectionFingerprint}";
    }

    /// <summary>
    /// Scores every cross-source pair of objects and returns Overlaps, the high-confidence pairs,
    /// and OverlapCandidates, a wider pool that also keeps weaker pairs with some signal. Both are
    /// sorted by score descending, then by the first side's source and object name, ignoring case.
    /// </summary>
    private static (List<AiOverlapFinding> Overlaps, List<AiOverlapFinding> Candidates) BuildOverlapFindings(IReadOnlyList<AiSourceProfile> profiles)
    {
        var objects = profiles.SelectMany(p => p.Objects.Select(o => (Source: p, Object: o))).Take(MaxOverlapComparisons).ToList();
        var allFindings = new List<AiOverlapFinding>();
        var highFindings = new List<AiOverlapFinding>();
        for (var i = 0; i < objects.Count; i++)
        {
            for (var j = i + 1; j < objects.Count; j++)
            {
                var left = objects[i];
                var right = objects[j];
                // Same-source pairs are skipped by reference, so two profiles that happen to share
                // a source name still compare against each other.
                if (ReferenceEquals(left.Source, right.Source)) continue;
                var nameScore = NameSimilarity(left.Object.Name, right.Object.Name);
                var schemaScore = SchemaSimilarity(left.Object.Fields, right.Object.Fields);
                var typeScore = TypeFingerprintSimilarity(left.Object.Fields, right.Object.Fields);
                // Each part lies in 0..1 and the weights sum to 1, so the score is already in 0..1
                // before the clamp. Example: name 1.0, schema 0.5, keys 0 gives 0.34 + 0.28 =
                // 0.62, above the high threshold.
                var score = Math.Clamp(nameScore * 0.34 + schemaScore * 0.56 + typeScore * 0.10, 0, 1);
                // Lets an exact name match with modest field agreement through: name 1.0 and
                // schema 0.30 score only 0.34 + 0.168 = 0.508, under 0.54, yet count as high.
                var exactIdentity = nameScore >= 0.95 && schemaScore >= 0.30;
                var include = score >= HighOverlapThreshold || exactIdentity;
                // A pair that is not high is dropped only when every weak signal is absent: score
                // under 0.28, name under 0.80, schema under 0.30, and no key overlap of 0.40 or
                // more backed by name 0.40 or schema 0.20. Example: a containment name match alone
                // scores 0.82 × 0.34 ≈ 0.279, below 0.28, yet survives as a candidate through its
                // name score.
                if (!include && score < CandidateOverlapThreshold && nameScore < 0.80 && schemaScore < 0.30 && !(typeScore >= 0.40 && (nameScore >= 0.40 || schemaScore >= 0.20)))
                    continue;

                var reason = BuildOverlapReason(nameScore, schemaScore, typeScore, left.Object, right.Object);
                var finding = new AiOverlapFinding
                {
                    SourceA = left.Source.SourceName,
                    ObjectA = left.Object.QualifiedName,
                    SourceB = right.Source.SourceName,
                    ObjectB = right.Object.QualifiedName,
                    Score = score,
                    Reason = reason
                };

                allFindings.Add(finding);
                // High findings go into both lists as the same instance.
                if (include)
                    highFindings.Add(finding);
            }
        }

        // The tie-breaks on SourceA and ObjectA make equal-score ordering repeatable for the same
        // input; remaining ties keep pair-generation order because OrderBy is stable.
        var overlaps = highFindings.OrderByDescending(x => x.Score).ThenBy(x => x.SourceA, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.ObjectA, StringComparer.OrdinalIgnoreCase).Take(MaxOverlapFindings).ToList();
        var overlapCandidates = allFindings.OrderByDescending(x => x.Score).ThenBy(x => x.SourceA, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.ObjectA, StringComparer.OrdinalIgnoreCase).Take(MaxTopOverlapCandidates).ToList();
        return (overlaps, overlapCandidates);
    }

    /// <summary>
    /// Returns 1 for equal normalized names, 0.82 when one normalized name contains the other as a
    /// substring, otherwise the Jaccard ratio of the token sets, and 0 if either side has no
    /// tokens. Example, with no alias mapping involved: "Order" and "Border" normalize to "order"
    /// and "border", and the substring test yields 0.82.
    /// </summary>
    private static double NameSimilarity(string left, string right)
    {
        var l = NormalizeObjectName(left);
        var r = NormalizeObjectName(right);
        if (l.Length == 0 || r.Length == 0) return 0;
        if (string.Equals(l, r, StringComparison.OrdinalIgnoreCase)) return 1;
        if (l.Contains(r, StringComparison.OrdinalIgnoreCase) || r.Contains(l, StringComparison.OrdinalIgnoreCase)) return 0.82;
        // This fallback counts shared tokens: {customer, order} against {order, item} gives 1 / 3
        // ≈ 0.33, assuming none of the tokens is an alias.
        return JaccardScore(Tokenize(left), Tokenize(right));
    }

    /// <summary>
    /// Jaccard ratio over canonical field names; duplicates collapse, blanks are dropped, and an
    /// empty side yields 0. Example without aliases: {name, email, phone} against {email, phone,
    /// fax} shares two of four keys, giving 0.5.
    /// </summary>
    private static double SchemaSimilarity(IReadOnlyList<AiFieldProfile> left, IReadOnlyList<AiFieldProfile> right)
    {
        if (left.Count == 0 || right.Count == 0) return 0;
        var leftKeys = left.Select(x => CanonicalFieldName(x.Name)).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rightKeys = right.Select(x => CanonicalFieldName(x.Name)).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (leftKeys.Count == 0 || rightKeys.Count == 0) return 0;
        return JaccardScore(leftKeys, rightKeys);
    }

    /// <summary>
    /// Considers only fields flagged primary or foreign key and compares their canonical names, not
    /// their data types, as a Jaccard ratio; no key fields on either side gives 0.
    /// </summary>
    private static double TypeFingerprintSimilarity(IReadOnlyList<AiFieldProfile> left, IReadOnlyList<AiFieldProfile> right)
    {
        var leftNames = left.Where(x => x.IsPrimaryKey || x.IsForeignKey).Select(x => CanonicalFieldName(x.Name)).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rightNames = right.Where(x => x.IsPrimaryKey || x.IsForeignKey).Select(x => CanonicalFieldName(x.Name)).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (leftNames.Count == 0 || rightNames.Count == 0) return 0;
        return JaccardScore(leftNames, rightNames);
    }

    /// <summary>
    /// Joins the phrases whose thresholds are met, or a generic phrase when none are, then appends
    /// all three scores formatted with P0, that is whole percentages in the current culture.
    /// </summary>
    private static string BuildOverlapReason(double nameScore, double schemaScore, double typeScore, AiObjectProfile left, AiObjectProfile right)
    {
        var reasons = new List<string>();
        if (nameScore >= 0.80) reasons.Add("normalized object names match");
        if (schemaScore >= 0.45) reasons.Add($"{schemaScore:P0} field signature overlap");
        if (typeScore >= 0.40) reasons.Add("identity/reference columns share type/key characteristics");
        // Flags a side with no fields; such a side scores 0 on schema and keys and can only match
        // by name.
        if (left.Fields.Count == 0 || right.Fields.Count == 0) reasons.Add("field metadata is incomplete on one side");
        var summary = reasons.Count == 0 ? "heuristic overlap signal" : string.Join(", ", reasons);
        return $"{summary}; name {nameScore:P0}, schema {schemaScore:P0}, keys {typeScore:P0}";
    }

    /// <summary>
    /// Picks one logical model by scoring seven fixed families from ratios over the profiles: the
    /// share of sources in each type family, the shares of fields that are foreign keys, keys or
    /// semantic-typed, and the share of sources that produced any objects. Each family's weights
    /// sum to 1, so every score lies in 0..1.
    /// </summary>
    private static AiArchitectureRecommendation BuildArchitecture(IReadOnlyList<AiSourceProfile> profiles)
    {
        if (profiles.Count == 0)
        {
            return new AiArchitectureRecommendation
            {
                LogicalModel = "AI Clinical Data Product",
                Confidence = 0,
                Reasoning = "No sources were selected.",
                Destinations = new List<AiDestinationRecommendation>()
            };
        }

        // The empty case has already returned, so the Max guard never changes the count here. A
        // source type can count toward several families, so these ratios need not sum to 1.
        var sourceCount = Math.Max(1, profiles.Count);
        var relational = profiles.Count(x => IsRelationalFamily(x.SourceType)) / (double)sourceCount;
        var transactional = profiles.Count(x => IsTransactionalLike(x.SourceType)) / (double)sourceCount;
        var warehouse = profiles.Count(x => IsAnalyticalLike(x.SourceType)) / (double)sourceCount;
        var lakehouse = profiles.Count(x => IsFileLake(x.SourceType)) / (double)sourceCount;
        var lake = profiles.Count(x => IsObjectStore(x.SourceType)) / (double)sourceCount;
        var cloud = profiles.Count(x => IsCloud(x.SourceType)) / (double)sourceCount;
        var vector = profiles.Count(x => IsVectorPattern(x.SourceType)) / (double)sourceCount;
        var fields = profiles.SelectMany(p => p.Objects).SelectMany(o => o.Fields).ToList();
        // Field ratios fall to 0 when no fields were profiled, which leaves only the source-type
        // terms and profiled in play.
        var fkRatio = fields.Count == 0 ? 0 : fields.Count(x => x.IsForeignKey) / (double)fields.Count;
        var keyRatio = fields.Count == 0 ? 0 : fields.Count(x => x.IsPrimaryKey || x.IsForeignKey) / (double)fields.Count;
        var semantic = fields.Count == 0 ? 0 : fields.Count(x => IsSemanticDataType(x.DataType)) / (double)fields.Count;
        var profiled = profiles.Count(x => x.Objects.Count > 0) / (double)profiles.Count;

        // The scaled Clamp01 terms reach full credit at small ratios: an FK share of 5 percent
        // gives 0.5 in the Warehouse term, a key share of 20 percent gives 1. Worked case: two
        // SqlServer sources and one CsvFile, all profiled, 100 fields with 5 foreign keys and 20
        // keys: Warehouse = 0.48 × 1 + 0.24 × 0.5 + 0.18 × 1 + 0.10 × 1 = 0.88.
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["Warehouse"] = 0.48 * relational + 0.24 * Clamp01(fkRatio * 10) + 0.18 * Clamp01(keyRatio * 5) + 0.10 * profiled,
            ["Lakehouse"] = 0.55 * lakehouse + 0.18 * (1 - relational) + 0.12 * semantic + 0.15 * profiled,
            ["Warehouse + RAG"] = 0.52 * lake + 0.30 * Clamp01(fkRatio * 12) + 0.18 * Clamp01(keyRatio * 6),
            ["Data Product"] = 0.68 * cloud + 0.18 * cloud * (1 - profiled) + 0.14 * cloud * (1 - Clamp01(fkRatio * 10)),
            ["Hybrid Analytics"] = 0.58 * transactional + 0.30 * semantic + 0.12 * profiled,
            ["Data Mart"] = 0.70 * warehouse + 0.12 * profiled + 0.18 * SemanticTextScore(fields),
            ["Vector Augmentation"] = 0.72 * vector + 0.16 * vector * (1 - profiled) + 0.12 * vector * (1 - relational)
        };

        // OrderByDescending is stable, so on a tie the entry met first in the dictionary's
        // enumeration wins.
        var best = scores.OrderByDescending(x => x.Value).First();
        // Maps the best score into confidence: 0.88 gives 0.52 + 0.3784 = 0.8984. Scores top out
        // at 1, so confidence stays within 0.52..0.95 and the 0.96 cap is not reached.
        var confidence = Math.Clamp(0.52 + best.Value * 0.43, 0.52, 0.96);
        // Destinations take this confidence as the primary score and step down from it.
        var architectureDestinations = BuildArchitectureDestinations(best.Key, profiles, semantic, vector, confidence);
        var reasoning = best.Key switch
        {
            "Warehouse" => $"Relational structure is prominent across selected sources ({relational:P0} relational signal; key/FK ratio {keyRatio:P0}). Warehouse modeling preserves curated join paths and BI/reporting contracts.",
            "Lakehouse" => $"File and transactional sources are prominent ({lakehouse:P0} lake signal). A lakehouse path supports ingestion, schema evolution, and incremental backfill.",
            "Warehouse + RAG" => $"Warehouse pattern is prominent with strong reference coverage ({fkRatio:P0}) and consistent schema signals. Curated model + retrieval is a balanced split path.",
            "Data Product" => $"Cloud/control-plane style signals are dominant ({cloud:P0}). A curated data product provides governance and consistent consumer interfaces.",
            "Hybrid Analytics" => $"Operational + analytical demand is mixed ({semantic:P0} combined signal). Hybrid serving is best when transactional consistency and reporting both matter.",
            "Data Mart" => "Warehouse category has the strongest signal and metadata shows a clear standardized-model opportunity. A purpose-built reporting mart is recommended.",
            "Vector Augmentation" => "RAG-style signals dominate with low relational dependence. Vector augmentation fits semantic retrieval tasks.",
            _ => "Mixed workload profile; architecture selected from aggregate family scores."
        };

        return new AiArchitectureRecommendation
        {
            LogicalModel = best.Key,
            Confidence = confidence,
            Reasoning = reasoning,
            Destinations = architectureDestinations
        };
    }

    /// <summary>
    /// Builds at most three ranked destinations: the winning model's fixed targets first, then an
    /// orchestration target when the semantic ratio is 0.45 or more, then a vector target when a
    /// vector-pattern source was profiled. AddDestination drops a repeated target system and
    /// Take(3) keeps the earliest entries, so under Data Product, with three fixed targets, the
    /// optional ones never appear.
    /// </summary>
    private static List<AiDestinationRecommendation> BuildArchitectureDestinations(string logicalModel, IReadOnlyList<AiSourceProfile> profiles, double semanticRatio, double vectorRatio, double confidence)
    {
        var recommendations = new List<AiDestinationRecommendation>();
        // Target system names come from ResourceStrings calls. Secondary targets score a little
        // below confidence: under Warehouse with confidence 0.8984 the second entry gets 0.8484.
        switch (logicalModel)
        {
            case "Warehouse":
                AddDestination(ResourceStrings.eI(), "Primary curated warehouse layer", confidence,
                    "Highly structured relational sources support a governed warehouse schema.", ref recommendations);
                AddDestination(ResourceStrings.eD(), "Operational on-prem reporting mart", confidence - 0.05,
                    "Existing enterprise reporting stack can be a shared workload target.", ref recommendations);
                break;
            case "Lakehouse":
                AddDestination(ResourceStrings.Fg(), "Primary lakehouse analytics engine", confidence,
                    "Object/file-heavy and semi-structured inputs fit delta/lakehouse ingestion + incremental backfill.", ref recommendations);
                AddDestination(ResourceStrings.Fi(), "Azure-native analytics layer", confidence - 0.06,
                    "If cloud is the primary provider, consolidate lakehouse + warehouse in one cloud account.", ref recommendations);
                break;
            case "Warehouse + RAG":
                AddDestination(ResourceStrings.Ft(), "Curated model and joins", confidence,
                    "A 3NF/star warehouse should host curated entities and service-level models.", ref recommendations);
                AddDestination(ResourceStrings.Fv(), "Retrieval and semantic serving", confidence - 0.06,
                    "Pair curated analytics with embedding/vector retrieval for AI agents and assistant workflows.", ref recommendations);
                break;
            case "Data Product":
                AddDestination(ResourceStrings.FK(), "Unified data product contract", confidence,
                    "Cloud-native governance and orchestration title fits consumer-managed controls.", ref recommendations);
                AddDestination(ResourceStrings.Fl(), "Versioned source for transformations and contracts", confidence - 0.06,
                    "Keep IaC and specs in git to preserve auditability.", ref recommendations);
                AddDestination(ResourceStrings.Fp(), "Consumer serving layer", confidence - 0.10,
                    "Expose curated outputs to consumers through governed interfaces.", ref recommendations);
                break;
            case "Hybrid Analytics":
                AddDestination(ResourceStrings.Fs(), "Operational persistence layer", confidence,
                    "Hybrid operations keep transactions and reconciliations near operational systems.", ref recommendations);
                AddDestination(ResourceStrings.FR(), "Analytical BI mart", confidence - 0.05,
                    "Use warehouse models for cross-functional reporting and trendlines.", ref recommendations);
                break;
            case "Data Mart":
                AddDestination(ResourceStrings.Fw(), "Primary reporting mart", confidence,
                    "Warehouse metadata suggests a clear consumer-facing schema target.", ref recommendations);
                AddDestination(ResourceStrings.eI(), "Alternative analytics runtime", confidence - 0.08,
                    "Curated marts can also be hosted on the primary analytical platform.", ref recommendations);
                break;
            case "Vector Augmentation":
                AddDestination(ResourceStrings.BC(), "Embeddings + retrieval service", confidence,
                    "Semantic search and assistant patterns dominate non-relational/AI metadata.", ref recommendations);
                AddDestination(ResourceStrings.fF(), "Relational cache for audit/operations", confidence - 0.06,
                    "Keep deterministic state and sync boundaries where possible.", ref recommendations);
                break;
            default:
                AddDestination(ResourceStrings.eI(), "General analytical platform", 0.60,
                    "Mixed workload signals; start with a governed analytical platform.", ref recommendations);
                break;
        }

        // Not added under Hybrid Analytics, whose primary target is the same system. With a
        // semantic ratio of 0.5 the score is min(0.90, 0.65 + 0.125) = 0.775.
        if (logicalModel != "Hybrid Analytics" && semanticRatio >= 0.45)
        {
            AddDestination(ResourceStrings.Fs(), "AI pipeline orchestration layer", Math.Min(0.90, 0.65 + semanticRatio * 0.25), "AI tasks, ML pipelines, notebooks and serverless agents fit this.", ref recommendations);
        }

        // Added whenever at least one profiled source is of a vector-pattern type; under Vector
        // Augmentation the same target is already primary.
        if (logicalModel != "Vector Augmentation" && (vectorRatio >= 0.15 || profiles.Any(x => IsVectorPattern(x.SourceType))))
        {
            AddDestination(ResourceStrings.BC(), "Vector and summarization assistant", 0.72,
                "Add embedding sync for high-retrieval entities when AI agent functionality is needed.", ref recommendations);
        }

        // Ranks are renumbered from 1 after the cut, so they always run 1..n in list order
        // regardless of the Rank AddDestination assigned.
        return recommendations.Take(3).Select((item, index) => new AiDestinationRecommendation
        {
            Rank = index + 1,
            TargetSystem = item.TargetSystem,
            Role = item.Role,
            Score = item.Score,
            Reason = item.Reason
        }).ToList();
    }

    /// <summary>
    /// Builds nine fixed steps, two of which embed the overlap count, capped at 20 in the text, and
    /// the chosen model name; a tenth step listing all destinations is inserted when there is more
    /// than one.
    /// </summary>
    private static List<string> BuildMigrationSteps(IReadOnlyList<AiSourceProfile> profiles, IReadOnlyList<AiOverlapFinding> overlaps, AiArchitectureRecommendation architecture)
    {
        var steps = new List<string>
        {
            "Build source-system inventory and owner mapping for every selected endpoint.",
            overlaps.Count > 0 ? $"Resolve {Math.Min(20, overlaps.Count)} highest-confidence overlap candidates (schema, naming, and key/reference signature)." : "No duplicate domain objects detected; no merge pass required.",
            $"Create a staging, conformed-business, curated, and serving contract optimized for {architecture.LogicalModel}.",
            "Assign canonical ownership and source-of-truth rules for every duplicated object.",
            "Create assessment contracts for type mismatches, nullability, encodings, and naming collisions.",
            "Plan loads by source family: CDC/incremental first for transactional sources, scheduled backfills for files.",
            "Validate by source volume, control totals, checksums, and sample-level row profiling before cutover.",
            "Define fallback views back to current-state tables/files and publish data freshness SLAs.",
            "Establish lineage and ownership documentation before first production release."
        };

        // Index 4 places this line fifth, right after the ownership step and before the
        // assessment-contract step.
        if (architecture.Destinations.Count > 1)
            steps.Insert(4, $"Alternative architecture options by priority: {string.Join(", ", architecture.Destinations.Select(d => $"{d.TargetSystem} ({d.Role})"))}.");

        return steps;
    }

    /// <summary>
    /// Family predicates used by BuildArchitecture; a type may belong to several, e.g. CsvFile
    /// counts as relational and file-lake, and each SQL Server variant as relational and
    /// transactional.
    /// </summary>
    private static bool IsRelationalFamily(DataSourceType type) =>
        type is DataSourceType.SqlServer or DataSourceType.SqlServerWindowsAuth or DataSourceType.SqlServerEntraInteractive
            or DataSourceType.SqlServerEntraClientSecret or DataSourceType.SqlServerEntraServicePrincipalCertificate or DataSourceType.SqlServerEntraDeviceCode
            or DataSourceType.SqlServerBroker or DataSourceType.SqlServerPowerShell or DataSourceType.Postgres or DataSourceType.MySql
            or DataSourceType.AzureSqlDatabase or DataSourceType.AzureSql or DataSourceType.AzureSqlMiServicePrincipal
            or DataSourceType.CosmosDbNoSql or DataSourceType.AzureCosmosDb or DataSourceType.MongoDb or DataSourceType.Redis or DataSourceType.CsvFile or DataSourceType.ExcelFile;

    private static bool IsTransactionalLike(DataSourceType type) => type is
        DataSourceType.SqlServer or DataSourceType.SqlServerWindowsAuth or DataSourceType.SqlServerEntraInteractive or DataSourceType.SqlServerEntraClientSecret or DataSourceType.SqlServerEntraServicePrincipalCertificate or DataSourceType.SqlServerEntraDeviceCode
            or DataSourceType.SqlServerPowerShell or DataSourceType.SqlServerBroker or DataSourceType.Postgres or DataSourceType.MySql or DataSourceType.AzureSqlDatabase or DataSourceType.AzureSql or DataSourceType.AzureSqlMiServicePrincipal;

    private static bool IsAnalyticalLike(DataSourceType type) => type is DataSourceType.Snowflake or DataSourceType.AzureSynapse or DataSourceType.GoogleBigQuery or DataSourceType.Databricks or DataSourceType.OracleUnifiedDirectory;

    private static bool IsFileLake(DataSourceType type) => type is DataSourceType.CsvFile or DataSourceType.ExcelFile;

    private static bool IsObjectStore(DataSourceType type) => type is DataSourceType.S3CompatibleObjectStore or DataSourceType.AwsS3 or DataSourceType.GcpGcs;

    private static bool IsCloud(DataSourceType type) => type is DataSourceType.AzureSubscription or DataSourceType.AwsAccount or DataSourceType.GcpProject;

    private static bool IsVectorPattern(DataSourceType type) => type is DataSourceType.OpenAiApi or DataSourceType.AnthropicApi or DataSourceType.GoogleGeminiApi or DataSourceType.AzureOpenAiApi or DataSourceType.GitHubSource;

    /// <summary>
    /// Lowercases the data type and checks it for any of six substrings supplied by
    /// ResourceStrings; a null type counts as not semantic.
    /// </summary>
    private static bool IsSemanticDataType(string? dataType)
    {
        var value = (dataType ?? string.Empty).ToLowerInvariant();
        return value.Contains(ResourceStrings.CJ()) || value.Contains(ResourceStrings.Cj()) || value.Contains(ResourceStrings.CK())
               || value.Contains(ResourceStrings.tC()) || value.Contains(ResourceStrings.Cl()) || value.Contains(ResourceStrings.CM());
    }

    /// <summary>
    /// Matches on substrings of the lowercased name or data type, so any name containing "date",
    /// such as "update_count" or "CandidateId", also counts.
    /// </summary>
    private static bool IsSemanticTextField(AiFieldProfile field)
    {
        var name = field.Name.ToLowerInvariant();
        var dataType = field.DataType.ToLowerInvariant();
        return name.Contains("timestamp") || name.Contains("timestamps") || name.Contains("date") || name.Contains("notes") || dataType.Contains("timestamp") || dataType.Contains("date");
    }

    /// <summary>
    /// Share of matching fields scaled by 4 and capped at 1: 10 of 100 fields gives 0.4, and 25
    /// percent or more gives full weight in the Data Mart score.
    /// </summary>
    private static double SemanticTextScore(IEnumerable<AiFieldProfile> fields)
    {
        var list = fields.ToList();
        if (list.Count == 0) return 0;
        return Math.Clamp(list.Count(IsSemanticTextField) / (double)list.Count * 4, 0, 1);
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);

    /// <summary>
    /// Key for the exact and containment name checks: canonical tokens sorted and joined with
    /// spaces, so "CustomerOrder" and "order_customer" give the same string when no alias applies.
    /// Tokens here pass CanonicalIdentityToken a second time, after Tokenize already applied it.
    /// </summary>
    private static string NormalizeObjectName(string? value)
    {
        return string.Join(' ', Tokenize(value).Select(CanonicalIdentityToken).Where(x => x.Length > 0).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reduces a field name to a comparison key. Tokens are canonicalized into a set; the ordered
    /// checks then collapse the whole name to a single token when that token, or certain token
    /// pairs, are present, and the first matching check wins. Otherwise the sorted tokens are
    /// joined, so word order and repeats do not matter.
    /// </summary>
    private static string CanonicalFieldName(string? value)
    {
        var tokens = Tokenize(value).Select(CanonicalIdentityToken).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (tokens.Contains(ResourceStrings.tc()))
            return ResourceStrings.tc();
        if (tokens.Contains(ResourceStrings.tD()))
            return ResourceStrings.tD();
        if (tokens.Contains(ResourceStrings.td()) && tokens.Contains(ResourceStrings.IH()))
            return ResourceStrings.td();
        if (tokens.Contains(ResourceStrings.tE()) && tokens.Contains(ResourceStrings.IH()))
            return ResourceStrings.tE();
        if (tokens.Contains(ResourceStrings.te()) && (tokens.Contains(ResourceStrings.CF()) || tokens.Contains(ResourceStrings.Cf())))
            return ResourceStrings.te();
        if (tokens.Contains(ResourceStrings.tF()) && (tokens.Contains(ResourceStrings.CF()) || tokens.Contains(ResourceStrings.Cf())))
            return ResourceStrings.tF();
        return string.Join(' ', tokens.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps one token to its canonical form: each group of alias tokens, compared by ordinal
    /// equality after trimming and lowercasing, maps to one representative, and the first matching
    /// arm wins. A token matching no alias is singularized by suffix: "categories" becomes
    /// "category" and "orders" becomes "order"; "ties" is too short for the "ies" rule and becomes
    /// "tie" through the "s" rule, while "bus" stays as is.
    /// </summary>
    private static string CanonicalIdentityToken(string value)
    {
        var token = value.Trim().ToLowerInvariant();
        return token switch
        {
            _ when token == ResourceStrings.tH() || token == ResourceStrings.tk() || token == ResourceStrings.tm() || token == ResourceStrings.to() => ResourceStrings.tk(),
            _ when token == ResourceStrings.tL() || token == ResourceStrings.tN() => ResourceStrings.tN(),
            _ when token == ResourceStrings.tn() || token == ResourceStrings.tP() || token == ResourceStrings.tr() || token == ResourceStrings.tT() || token == ResourceStrings.tu() => ResourceStrings.Ih(),
            _ when token == ResourceStrings.tp() || token == ResourceStrings.tV() || token == ResourceStrings.tw() => ResourceStrings.tc(),
            _ when token == ResourceStrings.tI() || token == ResourceStrings.tQ() || token == ResourceStrings.tq() || token == ResourceStrings.tS() || token == ResourceStrings.tD() => ResourceStrings.tD(),
            _ when token == ResourceStrings.ti() || token == ResourceStrings.tJ() || token == ResourceStrings.tX() => ResourceStrings.td(),
            _ when token == ResourceStrings.tl() || token == ResourceStrings.tO() || token == ResourceStrings.ts() => ResourceStrings.tE(),
            _ when token == ResourceStrings.th() || token == ResourceStrings.tt() || token == ResourceStrings.tv() => ResourceStrings.te(),
            _ when token == ResourceStrings.tj() || token == ResourceStrings.tU() || token == ResourceStrings.tW() => ResourceStrings.tF(),
            _ when token == ResourceStrings.tK() => ResourceStrings.tY(),
            _ when token == ResourceStrings.tR() => ResourceStrings.ty(),
            _ when token == ResourceStrings.tM() => ResourceStrings.tZ(),
            _ when token == ResourceStrings.tx() => ResourceStrings.tz(),
            _ when token.EndsWith("ies", StringComparison.Ordinal) && token.Length > 4 => token[..^3] + "y",
            _ when token.EndsWith("s", StringComparison.Ordinal) && token.Length > 3 => token[..^1],
            _ => token
        };
    }

    /// <summary>
    /// Splits a name into a set of canonical lowercase tokens. A lowercase letter or digit followed
    /// by an uppercase letter gets a space, every run of other characters becomes a space, and the
    /// pieces are canonicalized and de-duplicated ignoring case. "OrderLine_ID" yields order, line
    /// and id before canonicalization, while an all-caps run such as "HTTPServer" is not split and
    /// stays one token, "httpserver".
    /// </summary>
    private static IEnumerable<string> Tokenize(string? value)
    {
        // Null, empty or whitespace names yield no tokens, which makes every similarity built on
        // them 0.
        if (string.IsNullOrWhiteSpace(value))
            return [];

        return System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(value, "([a-z0-9])([A-Z])", "$1 $2"),
                "[^A-Za-z0-9]+",
                " ")
            .ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(CanonicalIdentityToken)
            .Where(x => x.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Intersection over union of two sets, ignoring case; an empty side gives 0. Example: {a, b,
    /// c} and {b, c, d} share 2 of 4, giving 0.5.
    /// </summary>
    private static double JaccardScore(IEnumerable<string> left, IEnumerable<string> right)
    {
        var l = left.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var r = right.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (l.Count == 0 || r.Count == 0) return 0;
        var intersection = l.Intersect(r, StringComparer.OrdinalIgnoreCase).Count();
        var union = l.Union(r, StringComparer.OrdinalIgnoreCase).Count();
        return union == 0 ? 0 : intersection / (double)union;
    }

    /// <summary>
    /// Adds a destination unless a target with the same name, ignoring case, is already listed, in
    /// which case the new one is dropped silently whatever its score. The score is clamped to
    /// 0.50..0.98, so confidence 0.52 minus 0.10 gives 0.42, stored as 0.50.
    /// </summary>
    private static void AddDestination(string targetSystem, string role, double score, string reason, ref List<AiDestinationRecommendation> destinations)
    {
        if (destinations.Any(x => string.Equals(x.TargetSystem, targetSystem, StringComparison.OrdinalIgnoreCase)))
            return;
        destinations.Add(new AiDestinationRecommendation
        {
            Rank = destinations.Count + 1,
            TargetSystem = targetSystem,
            Role = role,
            Score = Math.Clamp(score, 0.50, 0.98),
            Reason = reason
        });
    }
}
