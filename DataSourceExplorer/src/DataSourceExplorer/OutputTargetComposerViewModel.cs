/*
 * Backs an editor in which catalog source fields are mapped into output targets, where each target
 * holds objects and each object holds field mappings. The constructor turns catalog entries into
 * AvailableSourceFieldItem rows and normalizes and deduplicates the given targets. It then selects
 * a target or creates one, and hooks CollectionChanged on the target, object and mapping
 * collections. Add and remove commands edit that tree and keep SelectedTarget and
 * SelectedTargetObject pointing at something valid, while the selection setters keep the system
 * and object type presets in step. After the tree or selection changes, RefreshValidation drops
 * duplicate mappings under the suppressMappingRefresh flag, then rebuilds ValidationIssues,
 * ValidationSummary and CanSave.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using AppUpdates;

namespace DataSourceExplorer;

public sealed class OutputTargetComposerViewModel : ViewModelBase
{
    /// <summary>
    /// One catalog entry offered as a mapping source. The identity fields are set once at
    /// construction. Only the two status properties raise change notifications, so
    /// RefreshSourceStatuses can update them later while the row stays bound.
    /// </summary>
    public sealed class AvailableSourceFieldItem : ViewModelBase
    {
        public string DataSourceType { get; init; } = string.Empty;
        public string DataSourceName { get; init; } = string.Empty;
        public string TableOrDocument { get; init; } = string.Empty;
        public string FieldOrDocument { get; init; } = string.Empty;
        public string DataType { get; init; } = string.Empty;
        public bool IsNullable { get; init; }
        public bool IsPrimaryKey { get; init; }
        public bool IsForeignKey { get; init; }
        public string References { get; init; } = string.Empty;
        public string SourceSchema { get; init; } = string.Empty;
        /// <summary>
        /// The constructor substitutes this same value when a catalog entry has a blank table kind,
        /// so items always carry a kind that AddMappings copies into new mappings.
        /// </summary>
        public string SourceTableKind { get; init; } = AppSettings.AiGeneratedNeutralTableKind;
        private string sourceStatus = string.Empty;
        public string SourceStatus
        {
            get => sourceStatus;
            set => Set(ref sourceStatus, value);
        }
        private string sourceStatusDetail = string.Empty;
        public string SourceStatusDetail
        {
            get => sourceStatusDetail;
            set => Set(ref sourceStatusDetail, value);
        }

        /// <summary>
        /// Shows just the field when no table or document is set; otherwise the table and field are
        /// joined by AppSettings.TablesPath.
        /// </summary>
        public string DisplayLabel => string.IsNullOrWhiteSpace(TableOrDocument)
            ? FieldOrDocument
            : TableOrDocument + AppSettings.TablesPath + FieldOrDocument;
    }

    /// <summary>
    /// True while RemoveDuplicateMappings deletes rows, so the CollectionChanged events those
    /// deletions raise do not re-enter RefreshValidation. A nested RemoveDuplicateMappings call
    /// also returns at once while it is set.
    /// </summary>
    private bool suppressMappingRefresh;

    private readonly ObservableCollection<AvailableSourceFieldItem> availableFields;
    private readonly ObservableCollection<OutputTargetDefinition> targets;
    private readonly ObservableCollection<string> targetSystemPresets;
    private readonly ObservableCollection<string> objectTypePresets;
    private readonly ObservableCollection<string> duplicateHandlingModes;

    /// <summary>
    /// Resolves a localization key through LocalizationManager; the duplicate handling labels and
    /// every validation message go through here.
    /// </summary>
    private static string Text(string key)
    {
        return LocalizationManager.Instance[key];
    }

    /// <summary>
    /// The same collection instances are exposed for the life of the view model and are changed in
    /// place, so bindings to them never need to be reset.
    /// </summary>
    public ObservableCollection<AvailableSourceFieldItem> AvailableFields => availableFields;
    public ObservableCollection<OutputTargetDefinition> Targets => targets;
    public ObservableCollection<string> TargetSystemPresets => targetSystemPresets;
    public ObservableCollection<string> ObjectTypePresets => objectTypePresets;
    public ObservableCollection<string> DuplicateHandlingModes => duplicateHandlingModes;

    private string selectedTargetSystemPreset;
    /// <summary>
    /// Changing the system preset rebuilds the object type list only while no target is selected.
    /// With a target selected, the SelectedTarget setter rebuilds the list from that target's own
    /// system instead.
    /// </summary>
    public string SelectedTargetSystemPreset
    {
        get => selectedTargetSystemPreset;
        set
        {
            if (Set(ref selectedTargetSystemPreset, value) && SelectedTarget == null)
            {
                UpdateObjectTypePresets(value);
            }
        }
    }

    private string selectedObjectTypePreset;
    public string SelectedObjectTypePreset
    {
        get => selectedObjectTypePreset;
        set => Set(ref selectedObjectTypePreset, value);
    }

    private string selectedDuplicateHandlingMode;
    public string SelectedDuplicateHandlingMode
    {
        get => selectedDuplicateHandlingMode;
        set => Set(ref selectedDuplicateHandlingMode, value);
    }

    private OutputTargetDefinition selectedTarget;
    public OutputTargetDefinition SelectedTarget
    {
        get => selectedTarget;
        set
        {
            // Set reports whether the value actually changed, so assigning the current target
            // again does no work.
            if (Set(ref selectedTarget, value))
            {
                // The system preset follows the target: the registry preset name when one is
                // found, otherwise the raw TargetSystem text.
                if (selectedTarget != null && !string.IsNullOrWhiteSpace(selectedTarget.TargetSystem))
                {
                    var targetSystemPreset = DataSourceRegistry.FindPreset(selectedTarget.TargetSystem);
                    SelectedTargetSystemPreset = string.IsNullOrWhiteSpace(targetSystemPreset?.Name)
                        ? selectedTarget.TargetSystem
                        : targetSystemPreset.Name;
                }
                // Called explicitly because the SelectedTargetSystemPreset setter skips this
                // rebuild once a target is selected. A null target passes a null system.
                UpdateObjectTypePresets(selectedTarget?.TargetSystem);
                // Read before anything changes, so an object that already belongs to the new
                // target stays selected instead of jumping to the first one.
                var currentObject = SelectedTargetObject;
                if (selectedTarget != null && selectedTarget.Objects.Count > 0)
                {
                    if (currentObject == null || !selectedTarget.Objects.Contains(currentObject))
                    {
                        SelectedTargetObject = selectedTarget.Objects[0];
                    }
                }
                else
                {
                    SelectedTargetObject = null;
                }

                // These computed properties depend on the selection, so bindings are told only
                // after the object selection has been settled.
                Raise(nameof(HasSelectedTarget));
                Raise(nameof(CurrentObjects));
                Raise(nameof(CurrentRelationships));
                RefreshValidation();
            }
        }
    }

    private OutputTargetObjectDefinition selectedTargetObject;
    public OutputTargetObjectDefinition SelectedTargetObject
    {
        get => selectedTargetObject;
        set
        {
            // When the new object has a type, the object type preset follows it, falling back to
            // the target system's default type if that system does not support it. A null or
            // typeless object leaves the preset as it was.
            if (Set(ref selectedTargetObject, value))
            {
                if (selectedTargetObject != null && !string.IsNullOrWhiteSpace(selectedTargetObject.ObjectType))
                {
                    SelectedObjectTypePreset = DataSourceRegistry.SupportsObjectType(
                        SelectedTarget?.TargetSystem,
                        selectedTargetObject.ObjectType)
                        ? selectedTargetObject.ObjectType
                        : DataSourceRegistry.GetDefaultObjectType(SelectedTarget?.TargetSystem);
                }
                Raise(nameof(HasSelectedTargetObject));
                Raise(nameof(CurrentMappings));
                RefreshValidation();
            }
        }
    }

    public bool HasSelectedTarget => SelectedTarget != null;
    public bool HasSelectedTargetObject => SelectedTargetObject != null;
    /// <summary>
    /// When nothing is selected, these return a new empty collection on each read. Items added to
    /// that collection are not stored anywhere.
    /// </summary>
    public ObservableCollection<OutputTargetObjectDefinition> CurrentObjects => SelectedTarget?.Objects ?? new ObservableCollection<OutputTargetObjectDefinition>();
    public ObservableCollection<OutputTargetFieldMapping> CurrentMappings => SelectedTargetObject?.Mappings ?? new ObservableCollection<OutputTargetFieldMapping>();
    public ObservableCollection<OutputTargetRelationshipDefinition> CurrentRelationships => SelectedTarget?.Relationships ?? new ObservableCollection<OutputTargetRelationshipDefinition>();

    private readonly ObservableCollection<string> validationIssues;
    public ObservableCollection<string> ValidationIssues => validationIssues;

    private string validationSummary;
    public string ValidationSummary
    {
        get => validationSummary;
        private set => Set(ref validationSummary, value);
    }

    /// <summary>
    /// CanSave also needs at least one target. Both flags are raised again on every
    /// ValidationIssues change and at the end of RefreshValidation.
    /// </summary>
    public bool HasValidationErrors => ValidationIssues.Count > 0;
    public bool CanSave => !HasValidationErrors && Targets.Count > 0;

    /// <summary>
    /// Either argument may be null and is treated as empty. Presets and default selections are set
    /// first, then fields and targets. Duplicates are cleaned before any CollectionChanged handler
    /// is attached, because EnsureUniqueMappingTargetFields may swap in new Mappings collections
    /// that would otherwise miss their handlers.
    /// </summary>
    public OutputTargetComposerViewModel(
        IEnumerable<MainViewModel.DataCatalogEntry> dataCatalogEntries,
        IEnumerable<OutputTargetDefinition> existingTargets)
    {
        availableFields = new ObservableCollection<AvailableSourceFieldItem>();
        targets = new ObservableCollection<OutputTargetDefinition>();
        targetSystemPresets = new ObservableCollection<string>();
        objectTypePresets = new ObservableCollection<string>();
        duplicateHandlingModes = new ObservableCollection<string>();
        // Written to the field directly; it is overwritten below with the localized Skip label, so
        // the stored value matches an entry of DuplicateHandlingModes.
        selectedDuplicateHandlingMode = AppSettings.OutputDuplicateHandlingDefault;
        validationIssues = new ObservableCollection<string>();
        validationSummary = AppSettings.Empty;

        foreach (var preset in DataSourceRegistry.Presets)
        {
            TargetSystemPresets.Add(preset.Name);
        }

        // The labels are added in Skip, Rename, Replace order. ParseDuplicateMode maps these
        // localized labels back to the enum.
        DuplicateHandlingModes.Add(Text(AppSettings.OutputDuplicateHandlingSkip));
        DuplicateHandlingModes.Add(Text(AppSettings.OutputDuplicateHandlingRename));
        DuplicateHandlingModes.Add(Text(AppSettings.OutputObjectDuplicateReplace));

        // No target is selected yet, so this setter also rebuilds the object type list for the
        // no-database system.
        SelectedTargetSystemPreset = DataSourceRegistry.NoDatabaseName;
        UpdateObjectTypePresets(DataSourceRegistry.NoDatabaseName);
        SelectedObjectTypePreset = DataSourceRegistry.GetDefaultObjectType(DataSourceRegistry.NoDatabaseName);
        SelectedDuplicateHandlingMode = Text(AppSettings.OutputDuplicateHandlingSkip);

        // Each catalog entry becomes one source field item. A null schema becomes
        // AppSettings.Empty and a blank table kind becomes the neutral kind.
        foreach (var entry in dataCatalogEntries ?? Enumerable.Empty<MainViewModel.DataCatalogEntry>())
        {
            AvailableFields.Add(new AvailableSourceFieldItem
            {
                DataSourceType = entry.DataSourceType,
                DataSourceName = entry.DataSourceName,
                TableOrDocument = entry.TableOrDocument,
                FieldOrDocument = entry.SelectedFieldOrDocument,
                DataType = entry.DataType,
                IsNullable = entry.IsNullable,
                IsPrimaryKey = entry.IsPrimaryKey,
                IsForeignKey = entry.IsForeignKey,
                References = entry.References,
                SourceSchema = entry.Key.Schema ?? AppSettings.Empty,
                SourceTableKind = string.IsNullOrWhiteSpace(entry.Key.TableKind) ? AppSettings.AiGeneratedNeutralTableKind : entry.Key.TableKind
            });
        }

        foreach (var target in existingTargets ?? Enumerable.Empty<OutputTargetDefinition>())
        {
            // Each loaded target passes through OutputTargetNormalizer before it is held here.
            Targets.Add(OutputTargetNormalizer.NormalizeTarget(target));
        }

        RemoveDuplicateTargets();
        EnsureUniqueMappingTargetFields();

        // With nothing to load, one target is created on the system preset just set. AddTarget
        // also selects that target and its first object.
        if (Targets.Count == 0)
        {
            AddTarget(null, SelectedTargetSystemPreset ?? DataSourceRegistry.NoDatabaseName);
        }
        else
        {
            // The first target is selected; its setter already picks its first object, and the
            // next line sets it again, or sets null if that target has no objects.
            SelectedTarget = Targets[0];
            SelectedTargetObject = SelectedTarget.Objects.FirstOrDefault();
        }

        // Handlers are attached only now, after the initial cleanup and selection. Validation and
        // statuses are then computed once; with a null owner every status starts as
        // AppSettings.Empty.
        Targets.CollectionChanged += OnTargetsCollectionChanged;
        ValidationIssues.CollectionChanged += OnValidationIssuesCollectionChanged;
        AttachTargetGraphHandlers();
        RefreshValidation();
        RefreshSourceStatuses(null);
    }

    /// <summary>
    /// Fills SourceStatus and SourceStatusDetail for each available field and for each mapping in
    /// every target, asking ownerVm by data source type and name. A null ownerVm, or a null answer
    /// from it, yields AppSettings.Empty, which is how the constructor blanks them.
    /// </summary>
    public void RefreshSourceStatuses(MainViewModel ownerVm)
    {
        foreach (var availableField in AvailableFields)
        {
            availableField.SourceStatus = ownerVm?.ResolveDataSourceStatus(
                availableField.DataSourceType,
                availableField.DataSourceName) ?? AppSettings.Empty;
            availableField.SourceStatusDetail = ownerVm?.ResolveDataSourceStatusDetail(
                availableField.DataSourceType,
                availableField.DataSourceName) ?? AppSettings.Empty;
        }

        foreach (var target in Targets)
        {
            foreach (var outputObject in target.Objects)
            {
                foreach (var mapping in outputObject.Mappings)
                {
                    mapping.SourceStatus = ownerVm?.ResolveDataSourceStatus(
                        mapping.DataSourceType,
                        mapping.DataSourceName) ?? AppSettings.Empty;
                    mapping.SourceStatusDetail = ownerVm?.ResolveDataSourceStatusDetail(
                        mapping.DataSourceType,
                        mapping.DataSourceName) ?? AppSettings.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Any change to the target list, including removals, re-attaches handlers so that newly added
    /// targets' object and mapping collections are watched, then revalidates.
    /// </summary>
    private void OnTargetsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        AttachTargetGraphHandlers();
        RefreshValidation();
    }

    /// <summary>
    /// Removing each handler before adding it keeps exactly one subscription per collection,
    /// however often this runs. Only the Objects and Mappings collections are watched. Renaming an
    /// object or editing a mapping's fields raises nothing here, so validation waits for the next
    /// structural change or an explicit RefreshValidation.
    /// </summary>
    private void AttachTargetGraphHandlers()
    {
        foreach (var target in Targets)
        {
            target.Objects.CollectionChanged -= OnTargetGraphChanged;
            target.Objects.CollectionChanged += OnTargetGraphChanged;

            foreach (var outputObject in target.Objects)
            {
                outputObject.Mappings.CollectionChanged -= OnTargetGraphChanged;
                outputObject.Mappings.CollectionChanged += OnTargetGraphChanged;
            }
        }
    }

    /// <summary>
    /// Shared by every object and mapping collection. It returns at once during
    /// RemoveDuplicateMappings. Otherwise it re-attaches handlers, so a newly added object's
    /// Mappings are watched too, and then revalidates.
    /// </summary>
    private void OnTargetGraphChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (suppressMappingRefresh)
        {
            return;
        }

        AttachTargetGraphHandlers();
        RefreshValidation();
    }

    /// <summary>
    /// A blank targetSystem falls back to the selected system preset, then to the registry default.
    /// The new target gets one object of that system's default type, and both the target and the
    /// object are selected.
    /// </summary>
    public void AddTarget(string name = null, string targetSystem = null)
    {
        var resolvedTargetSystem = string.IsNullOrWhiteSpace(targetSystem)
            ? SelectedTargetSystemPreset ?? DataSourceRegistry.DefaultTargetSystem
            : targetSystem;

        // The default name number is one more than the current count, so with two targets the new
        // one is numbered 3.
        var index = Targets.Count + 1;
        var target = new OutputTargetDefinition
        {
            Name = string.IsNullOrWhiteSpace(name)
                ? Text(AppSettings.OutputTargetDefaultNamePrefix) + AppSettings.TargetNameIndexSeparator + index
                : name,
            TargetSystem = resolvedTargetSystem
        };

        var defaultObjectType = DataSourceRegistry.GetDefaultObjectType(resolvedTargetSystem);
        target.Objects.Add(new OutputTargetObjectDefinition
        {
            Name = GetUniqueName(target, defaultObjectType, 1),
            ObjectType = defaultObjectType
        });
        Targets.Add(target);
        SelectedTarget = target;
        SelectedTargetObject = target.Objects.FirstOrDefault();
        Raise(nameof(CurrentObjects));
        RefreshValidation();
    }

    public void AddTargetFromPreset()
    {
        AddTarget(null, SelectedTargetSystemPreset);
    }

    /// <summary>
    /// Removes the selected target and selects the target now at the same position, or the last one
    /// if the removed target was last. For example, removing index 2 of 3 selects the new index 1,
    /// and removing index 0 selects the former second target.
    /// </summary>
    public void RemoveSelectedTarget()
    {
        if (SelectedTarget == null)
        {
            return;
        }

        var targetIndex = Targets.IndexOf(SelectedTarget);
        Targets.Remove(SelectedTarget);

        if (Targets.Count > 0)
        {
            SelectedTarget = Targets[Math.Min(targetIndex, Targets.Count - 1)];
            SelectedTargetObject = SelectedTarget.Objects.FirstOrDefault();
        }
        else
        {
            SelectedTarget = null;
            SelectedTargetObject = null;
        }

        Raise(nameof(CurrentObjects));
        Raise(nameof(CurrentMappings));
        RefreshValidation();
    }

    /// <summary>
    /// The object type is taken from the argument, then the selected object type preset, then the
    /// system default. A type the target system does not support falls back to that default. Does
    /// nothing without a selected target.
    /// </summary>
    public void AddObjectToSelectedTarget(string objectType = null)
    {
        if (SelectedTarget == null)
        {
            return;
        }

        var fallbackObjectType = DataSourceRegistry.GetDefaultObjectType(SelectedTarget.TargetSystem);
        var requestedObjectType = string.IsNullOrWhiteSpace(objectType)
            ? SelectedObjectTypePreset ?? fallbackObjectType
            : objectType;
        var actualObjectType = DataSourceRegistry.SupportsObjectType(SelectedTarget.TargetSystem, requestedObjectType)
            ? requestedObjectType
            : fallbackObjectType;

        // The name number follows the object count and is then made unique among existing object
        // names. For example, with 'Table1' and 'Table2' present, type Table gives 'Table3'.
        var index = SelectedTarget.Objects.Count + 1;
        var outputObject = new OutputTargetObjectDefinition
        {
            Name = GetUniqueName(SelectedTarget, actualObjectType, index),
            ObjectType = actualObjectType
        };

        SelectedTarget.Objects.Add(outputObject);
        SelectedTargetObject = outputObject;
        Raise(nameof(CurrentObjects));
        RefreshValidation();
    }

    public void AddObjectFromPreset()
    {
        AddObjectToSelectedTarget(SelectedObjectTypePreset);
    }

    /// <summary>
    /// Removes the selected object and selects the object now at the same index. If the removed
    /// object was last it selects the new last one, and if the target is left empty it selects
    /// null.
    /// </summary>
    public void RemoveSelectedObject()
    {
        if (SelectedTarget == null || SelectedTargetObject == null)
        {
            return;
        }

        var objectIndex = SelectedTarget.Objects.IndexOf(SelectedTargetObject);
        SelectedTarget.Objects.Remove(SelectedTargetObject);
        SelectedTargetObject = SelectedTarget.Objects.Count > 0
            ? SelectedTarget.Objects[Math.Min(objectIndex, SelectedTarget.Objects.Count - 1)]
            : null;

        Raise(nameof(CurrentObjects));
        Raise(nameof(CurrentMappings));
        RefreshValidation();
    }

    /// <summary>
    /// Adds to the selected object using the mode parsed from the selected duplicate handling
    /// label, and returns how many mappings were added.
    /// </summary>
    public int AddMappings(IEnumerable<AvailableSourceFieldItem> selectedFields)
    {
        return AddMappings(selectedFields, SelectedTargetObject, ParseDuplicateMode(SelectedDuplicateHandlingMode));
    }

    /// <summary>
    /// Skip ignores a field already mapped from the same source field. Rename adds it again under a
    /// unique target field name. Replace removes the existing mappings for that field first.
    /// </summary>
    public enum DuplicateHandlingMode
    {
        Skip,
        Rename,
        Replace
    }

    /// <summary>
    /// Returns 0 and changes nothing when targetObject is null. The input is materialized once so
    /// it can be inspected for naming and then iterated. A field counts as already mapped when an
    /// existing mapping shares its source location and source field name, ignoring case.
    /// </summary>
    public int AddMappings(IEnumerable<AvailableSourceFieldItem> selectedFields, OutputTargetObjectDefinition targetObject, DuplicateHandlingMode duplicateMode)
    {
        if (targetObject == null)
        {
            return 0;
        }

        var selectedItems = (selectedFields ?? Enumerable.Empty<AvailableSourceFieldItem>()).ToList();
        EnsureTargetObjectNameForAddition(targetObject, selectedItems);

        var added = 0;
        foreach (var field in selectedItems)
        {
            // Recomputed for each field, so repeats within the selection itself are caught too; in
            // Skip mode a field selected twice is added once.
            var sameFieldMappings = targetObject.Mappings
                .Where(existing => SameSourceField(existing, field))
                .ToList();

            if (sameFieldMappings.Count > 0)
            {
                if (duplicateMode == DuplicateHandlingMode.Skip)
                {
                    continue;
                }

                // Replace removes every matching mapping before the new one is added below. Rename
                // falls through and keeps the existing ones.
                if (duplicateMode == DuplicateHandlingMode.Replace)
                {
                    foreach (var existing in sameFieldMappings)
                    {
                        targetObject.Mappings.Remove(existing);
                    }
                }
            }

            // Target field names are kept unique only among mappings from the same source
            // location. The query is lazy, so it runs after any Replace removals and the removed
            // names are free again. Fields from other tables are not considered here; clashes with
            // them are reported by GetValidationIssues.
            var baseTargetField = MakeSafeName(field.FieldOrDocument);
            var existingTargetFields = targetObject.Mappings
                .Where(existing => SameSourceLocation(existing, field))
                .Select(existing => existing.TargetField);
            // In Rename mode the name always goes through GetUniqueName; in the other modes it
            // does only when a same-location mapping already uses it, ignoring case. For example,
            // with 'Name' taken, the new mapping gets 'Name' plus DefaultNameConflictSeparator
            // plus 2.
            var targetField = duplicateMode == DuplicateHandlingMode.Rename
                ? GetUniqueName(baseTargetField, existingTargetFields)
                : existingTargetFields.Any(existingName => string.Equals(existingName, baseTargetField, StringComparison.OrdinalIgnoreCase))
                    ? GetUniqueName(baseTargetField, existingTargetFields)
                    : baseTargetField;
            // All source metadata is copied from the field item. The status fields are left for
            // RefreshSourceStatuses.
            targetObject.Mappings.Add(new OutputTargetFieldMapping
            {
                DataSourceType = field.DataSourceType,
                DataSourceName = field.DataSourceName,
                SourceTableOrDocument = field.TableOrDocument,
                SourceFieldOrDocument = field.FieldOrDocument,
                TargetField = targetField,
                DataType = field.DataType,
                IsNullable = field.IsNullable,
                IsPrimaryKey = field.IsPrimaryKey,
                IsForeignKey = field.IsForeignKey,
                References = field.References,
                SourceSchema = field.SourceSchema,
                SourceTableKind = field.SourceTableKind
            });
            added++;
        }

        // Bindings on CurrentMappings are told to reread, and validation runs once for the final
        // state, even when nothing was added.
        Raise(nameof(CurrentMappings));
        RefreshValidation();
        return added;
    }

    /// <summary>
    /// Names a still-empty object after its source table when every selected field comes from one
    /// table. Fields match on data source name, table, schema and kind, but not data source type.
    /// The name is replaced only if blank or default-looking, with the schema prefix stripped:
    /// schema 'sales' with table 'sales' plus TablesPath plus 'Orders' gives 'Orders'.
    /// </summary>
    private void EnsureTargetObjectNameForAddition(OutputTargetObjectDefinition targetObject, IReadOnlyList<AvailableSourceFieldItem> selectedItems)
    {
        if (targetObject == null || selectedItems == null || selectedItems.Count == 0)
        {
            return;
        }

        if (targetObject.Mappings.Count > 0)
        {
            return;
        }

        var source = selectedItems[0];
        var allFromSameSource = selectedItems.All(item =>
            string.Equals(item.DataSourceName, source.DataSourceName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(item.TableOrDocument, source.TableOrDocument, StringComparison.OrdinalIgnoreCase)
            && string.Equals(item.SourceSchema, source.SourceSchema, StringComparison.OrdinalIgnoreCase)
            && string.Equals(item.SourceTableKind, source.SourceTableKind, StringComparison.OrdinalIgnoreCase));

        if (!allFromSameSource)
        {
            return;
        }

        var currentName = targetObject.Name;
        if (string.IsNullOrWhiteSpace(currentName) || LooksLikeDefaultObjectName(currentName))
        {
            var derivedName = source.TableOrDocument;
            if (!string.IsNullOrWhiteSpace(source.SourceSchema))
            {
                var schemaPrefix = source.SourceSchema + AppSettings.TablesPath;
                if (derivedName.StartsWith(schemaPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    derivedName = derivedName.Substring(schemaPrefix.Length);
                }
            }

            derivedName = MakeSafeName(derivedName);
            if (!string.IsNullOrWhiteSpace(derivedName))
            {
                targetObject.Name = derivedName;
            }
        }

        // Whether or not the object was renamed, a document-like source switches the object to the
        // data object type. A source counts as document-like when it has the neutral AI data
        // source name or the document table kind. Support for that type is checked against the
        // selected target's system, and the selected object type preset moves with it.
        var sourceKindIsDocument = string.Equals(
            source.DataSourceName,
            AppSettings.AiGeneratedNeutralDataSourceName,
            StringComparison.OrdinalIgnoreCase)
            || string.Equals(
                source.SourceTableKind,
                AppSettings.AiGeneratedNeutralDocumentKind,
                StringComparison.OrdinalIgnoreCase);
        if (sourceKindIsDocument && DataSourceRegistry.SupportsObjectType(SelectedTarget?.TargetSystem, DataFileOutputWriter.DataObjectType))
        {
            targetObject.ObjectType = DataFileOutputWriter.DataObjectType;
            SelectedObjectTypePreset = DataFileOutputWriter.DataObjectType;
        }
    }

    /// <summary>
    /// Removes only from the selected object; mappings that belong elsewhere are simply not found
    /// by Remove. The argument is copied first, so it may be a live view of the very collection
    /// being emptied.
    /// </summary>
    public void RemoveMappings(IEnumerable<OutputTargetFieldMapping> selectedMappings)
    {
        if (SelectedTargetObject == null)
        {
            return;
        }

        var toRemove = (selectedMappings ?? Enumerable.Empty<OutputTargetFieldMapping>()).ToList();
        foreach (var mapping in toRemove)
        {
            SelectedTargetObject.Mappings.Remove(mapping);
        }

        Raise(nameof(CurrentMappings));
        RefreshValidation();
    }

    private static readonly Regex TopLevelSchemaQualifierRegex = new Regex(AppSettings.SecondPassTopLevelSchemaQualifierRegex, RegexOptions.Compiled);
    private static readonly Regex SchemaQualifierTokenRegex = new Regex(AppSettings.SecondPassTopLevelSchemaQualifierRegex, RegexOptions.Compiled);

    /// <summary>
    /// Each Clear and Add in RefreshValidation lands here, so the two flags are raised per item as
    /// well as once at the end.
    /// </summary>
    private void OnValidationIssuesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Raise(nameof(HasValidationErrors));
        Raise(nameof(CanSave));
    }

    /// <summary>
    /// Duplicates are removed before issues are gathered, so they are never reported. Blank
    /// messages are dropped and identical messages collapse regardless of case, so two objects that
    /// produce the same text show one line.
    /// </summary>
    public void RefreshValidation()
    {
        RemoveDuplicateMappings();

        var issues = GetValidationIssues()
            .Where(issue => !string.IsNullOrWhiteSpace(issue))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        ValidationIssues.Clear();
        foreach (var issue in issues)
        {
            ValidationIssues.Add(issue);
        }

        // Either the ready text, or the issues template formatted with the issue count as its only
        // argument.
        ValidationSummary = issues.Count == 0
            ? Text(AppSettings.OutputValidationReady)
            : string.Format(Text(AppSettings.OutputValidationIssues), issues.Count);

        Raise(nameof(HasValidationErrors));
        Raise(nameof(CanSave));
    }

    /// <summary>
    /// Within each object, keeps the first mapping for each combination of source location, source
    /// field and sanitized target field, and removes the later ones. For rows A, B, A2 where A2
    /// repeats A, A and B stay. Because the key sanitizes the target field, 'Order Date' and
    /// 'Order_Date' count as the same. The finally block clears the flag and re-attaches handlers
    /// even if a step throws.
    /// </summary>
    private void RemoveDuplicateMappings()
    {
        if (suppressMappingRefresh)
        {
            return;
        }

        suppressMappingRefresh = true;
        try
        {
            foreach (var target in Targets)
            {
                foreach (var outputObject in target.Objects)
                {
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < outputObject.Mappings.Count;)
                    {
                        var mapping = outputObject.Mappings[i];
                        var key = GetMappingSourceKey(mapping)
                                  + AppSettings.Pipe
                                  + (mapping.SourceFieldOrDocument ?? string.Empty).Trim()
                                  + AppSettings.Pipe
                                  + MakeSafeName(mapping.TargetField);

                        if (seen.Add(key))
                        {
                            // The index moves on only past a kept row; after RemoveAt the next row
                            // has slid into position i.
                            i++;
                            continue;
                        }

                        outputObject.Mappings.RemoveAt(i);
                    }
                }
            }
        }
        finally
        {
            suppressMappingRefresh = false;
            AttachTargetGraphHandlers();
        }
    }

    /// <summary>
    /// Yields nothing when there are no targets. Per target it checks for a duplicate name within
    /// the same system and for no objects. Per object it checks for a default-looking or duplicate
    /// name, no mappings, and mappings without a source field. Except for data objects, it also
    /// checks for default-looking or duplicate target fields and a source field mapped twice.
    /// </summary>
    private IEnumerable<string> GetValidationIssues()
    {
        if (Targets.Count == 0)
        {
            yield break;
        }

        var targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var target in Targets)
        {
            var targetLabel = string.IsNullOrWhiteSpace(target.Name) ? Text(AppSettings.OutputTargetDefaultName) : target.Name;
            // Targets with the same trimmed name clash only when their systems resolve to the same
            // registry name; case is ignored.
            var targetKey = DataSourceRegistry.GetName(target.TargetSystem) + AppSettings.Pipe + (target.Name ?? string.Empty).Trim();
            if (!targetNames.Add(targetKey))
            {
                yield return string.Format(Text(AppSettings.OutputValidationDuplicateTargetName), targetLabel);
            }

            var objectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (target.Objects.Count == 0)
            {
                yield return string.Format(Text(AppSettings.OutputValidationNoObjects), targetLabel);
            }

            foreach (var outputObject in target.Objects)
            {
                var objectLabel = string.IsNullOrWhiteSpace(outputObject.Name) ? Text(AppSettings.OutputObjectDefaultName) : outputObject.Name;
                if (LooksLikeDefaultObjectName(outputObject.Name))
                {
                    yield return string.Format(Text(AppSettings.OutputValidationNameTarget), Text(AppSettings.OutputTargetObjectLabel), objectLabel);
                }
                // Object names must be unique within their target only. A blank name counts as the
                // empty key, so two unnamed objects are reported.
                var objectKey = (outputObject.Name ?? string.Empty).Trim();
                if (!objectNames.Add(objectKey))
                {
                    yield return string.Format(Text(AppSettings.OutputValidationDuplicateObjectName), targetLabel, objectLabel);
                }

                var mappingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var mappingSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Data objects get only the missing-source check; the continue below skips target
                // field naming and duplicate checks for them.
                var isDataObject = string.Equals(outputObject.ObjectType, DataFileOutputWriter.DataObjectType, StringComparison.OrdinalIgnoreCase);

                if (outputObject.Mappings.Count == 0)
                {
                    yield return string.Format(isDataObject ? Text(AppSettings.OutputValidationNoMappingsData) : Text(AppSettings.OutputValidationNoMappingsTarget), targetLabel, outputObject.Name);
                }

                foreach (var mapping in outputObject.Mappings)
                {
                    if (string.IsNullOrWhiteSpace(mapping.SourceFieldOrDocument))
                    {
                        yield return string.Format(
                            isDataObject ? Text(AppSettings.OutputValidationMissingSourceData) : Text(AppSettings.OutputValidationMissingSourceTarget),
                            targetLabel,
                            outputObject.Name,
                            mapping.TargetField);
                    }

                    if (isDataObject)
                    {
                        continue;
                    }

                    var targetField = mapping.TargetField;
                    if (LooksLikeDefaultTargetFieldName(targetField))
                    {
                        yield return string.Format(Text(AppSettings.OutputValidationNameTarget), Text(AppSettings.OutputTargetMappingLabel), targetField);
                    }
                    var fieldKey = (targetField ?? string.Empty).Trim();
                    if (!mappingNames.Add(fieldKey))
                    {
                        yield return string.Format(Text(AppSettings.OutputValidationDuplicateMappingTarget), targetLabel, outputObject.Name, targetField);
                    }

                    // The same source field mapped twice in one object is reported even when the
                    // two target names differ.
                    var sourceKey = GetMappingSourceKey(mapping) + AppSettings.Pipe + (mapping.SourceFieldOrDocument ?? string.Empty).Trim();
                    if (!mappingSources.Add(sourceKey))
                    {
                        yield return string.Format(Text(AppSettings.OutputValidationDuplicateMappingSource), targetLabel, outputObject.Name, mapping.SourceTableOrDocument, mapping.SourceFieldOrDocument);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited, which means the last of
    /// a set of duplicates is the one kept. Only targets whose trimmed name starts with the default
    /// prefix are deduplicated, keyed by registry system name and name. Other duplicates stay and
    /// surface as validation issues.
    /// </summary>
    private void RemoveDuplicateTargets()
    {
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = Targets.Count - 1; i >= 0; i--)
        {
            var target = Targets[i];
            if ((target.Name ?? string.Empty).Trim().StartsWith(AppSettings.DefaultTargetNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                var key = DataSourceRegistry.GetName(target.TargetSystem) + AppSettings.Pipe + (target.Name ?? string.Empty).Trim();
                if (!seenNames.Add(key))
                {
                    Targets.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Per object, drops exact repeats of source location, source field and sanitized target field.
    /// It then makes target field names unique within each source location, sanitizing every name
    /// as it goes. For example, two 'Id' mappings from one table with different source fields
    /// become 'Id' and 'Id' plus separator plus 2. Mappings are edited in place.
    /// </summary>
    private void EnsureUniqueMappingTargetFields()
    {
        foreach (var target in Targets)
        {
            foreach (var outputObject in target.Objects)
            {
                var seenSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Names are tracked per source key, so the same field name coming from two
                // different tables is left as it is.
                var seenMappingNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                var uniqueMappings = new List<OutputTargetFieldMapping>();

                foreach (var mapping in outputObject.Mappings.ToList())
                {
                    var sourceKey = GetMappingSourceKey(mapping);
                    var sourceFieldKey = (mapping.SourceFieldOrDocument ?? string.Empty).Trim();
                    var dedupeKey = sourceKey + AppSettings.Pipe + sourceFieldKey + AppSettings.Pipe + MakeSafeName(mapping.TargetField);
                    if (!seenSources.Add(dedupeKey))
                    {
                        continue;
                    }

                    if (!seenMappingNames.TryGetValue(sourceKey, out var existingNames))
                    {
                        existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        seenMappingNames[sourceKey] = existingNames;
                    }

                    var candidateName = MakeSafeName(mapping.TargetField);
                    if (existingNames.Contains(candidateName))
                    {
                        candidateName = GetUniqueName(candidateName, existingNames);
                    }

                    mapping.TargetField = candidateName;
                    existingNames.Add(candidateName);
                    uniqueMappings.Add(mapping);
                }

                // Order is preserved, so a difference here means rows were dropped, and only then
                // is the collection swapped.
                if (uniqueMappings.Count != outputObject.Mappings.Count || !uniqueMappings.SequenceEqual(outputObject.Mappings))
                {
                    // A new collection carries no CollectionChanged handlers, which is why the
                    // constructor runs this before AttachTargetGraphHandlers.
                    outputObject.Mappings = new ObservableCollection<OutputTargetFieldMapping>(uniqueMappings);
                }
            }
        }
    }

    /// <summary>
    /// Same source location and same source field name, ignoring case.
    /// </summary>
    private static bool SameSourceField(OutputTargetFieldMapping mapping, AvailableSourceFieldItem field)
    {
        return SameSourceLocation(mapping, field)
               && string.Equals(mapping.SourceFieldOrDocument, field.FieldOrDocument, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares data source type, name, schema, table kind and table ignoring case but without
    /// trimming. Two nulls are equal; null and empty are not.
    /// </summary>
    private static bool SameSourceLocation(OutputTargetFieldMapping mapping, AvailableSourceFieldItem field)
    {
        return string.Equals(mapping.DataSourceType, field.DataSourceType, StringComparison.OrdinalIgnoreCase)
               && string.Equals(mapping.DataSourceName, field.DataSourceName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(mapping.SourceSchema, field.SourceSchema, StringComparison.OrdinalIgnoreCase)
               && string.Equals(mapping.SourceTableKind, field.SourceTableKind, StringComparison.OrdinalIgnoreCase)
               && string.Equals(mapping.SourceTableOrDocument, field.TableOrDocument, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins the five location parts with AppSettings.Pipe, trimmed and with null as empty. Both
    /// dedup passes and validation use this key and compare it ignoring case.
    /// </summary>
    private static string GetMappingSourceKey(OutputTargetFieldMapping mapping)
    {
        return string.Join(AppSettings.Pipe, new[]
        {
            (mapping.DataSourceType ?? string.Empty).Trim(),
            (mapping.DataSourceName ?? string.Empty).Trim(),
            (mapping.SourceSchema ?? string.Empty).Trim(),
            (mapping.SourceTableKind ?? string.Empty).Trim(),
            (mapping.SourceTableOrDocument ?? string.Empty).Trim()
        });
    }

    /// <summary>
    /// Accepts either the stored value or the localized label, trimmed and ignoring case. Anything
    /// unmatched, including null, means Skip.
    /// </summary>
    public static DuplicateHandlingMode ParseDuplicateMode(string labelOrValue)
    {
        var value = (labelOrValue ?? string.Empty).Trim();
        if (value.Equals(AppSettings.OutputDuplicateHandlingRenameValue, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Text(AppSettings.OutputDuplicateHandlingRename), StringComparison.OrdinalIgnoreCase))
        {
            return DuplicateHandlingMode.Rename;
        }

        if (value.Equals(AppSettings.DuplicateModeReplace, StringComparison.OrdinalIgnoreCase)
            || value.Equals(Text(AppSettings.OutputObjectDuplicateReplace), StringComparison.OrdinalIgnoreCase))
        {
            return DuplicateHandlingMode.Replace;
        }

        return DuplicateHandlingMode.Skip;
    }

    /// <summary>
    /// Returns a new list holding DeepClone of each target, in the current order.
    /// </summary>
    public List<OutputTargetDefinition> GetOutputTargetsSnapshot()
    {
        return Targets.Select(target => target.DeepClone()).ToList();
    }

    /// <summary>
    /// Rebuilds the object type list for a system. The previous selection is read before Clear and
    /// kept if still allowed, using the list's spelling; otherwise the system's default type is
    /// selected. For example, a preset 'table' would become 'Table' if the list holds 'Table'.
    /// </summary>
    private void UpdateObjectTypePresets(string targetSystem)
    {
        var previousObjectType = SelectedObjectTypePreset;
        var availableObjectTypes = DataSourceRegistry.GetAllowedObjectTypes(targetSystem);

        ObjectTypePresets.Clear();
        foreach (var objectType in availableObjectTypes)
        {
            ObjectTypePresets.Add(objectType);
        }

        if (!string.IsNullOrWhiteSpace(previousObjectType)
            && availableObjectTypes.Any(objectType => string.Equals(objectType, previousObjectType, StringComparison.OrdinalIgnoreCase)))
        {
            SelectedObjectTypePreset = availableObjectTypes.First(objectType => string.Equals(objectType, previousObjectType, StringComparison.OrdinalIgnoreCase));
            return;
        }

        SelectedObjectTypePreset = DataSourceRegistry.GetDefaultObjectType(targetSystem);
    }

    /// <summary>
    /// Blank counts as default. Otherwise the name must match, ignoring case, the default prefix
    /// pattern, then some type from AllObjectTypes, then the digit suffix pattern. Regex.Escape
    /// keeps characters in a type name from acting as regex syntax.
    /// </summary>
    private static bool LooksLikeDefaultObjectName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        foreach (var knownObjectType in DataSourceRegistry.AllObjectTypes)
        {
            if (Regex.IsMatch(value, AppSettings.DefaultObjectNamePrefixPattern + Regex.Escape(knownObjectType) + AppSettings.DefaultObjectNameDigitSuffixPattern, RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>An empty field name, or the name given to a field that had none ("Field", "Field_2", ...).</summary>
    private static bool LooksLikeDefaultTargetFieldName(string value)
    {
        // Same pattern as LooksLikeDefaultObjectName, but with DefaultExtractedObjectName in place
        // of an object type. That is the name MakeSafeName and GetUniqueName fall back to for
        // blank input.
        return string.IsNullOrWhiteSpace(value)
            || Regex.IsMatch(value, AppSettings.DefaultObjectNamePrefixPattern + Regex.Escape(AppSettings.DefaultExtractedObjectName) + AppSettings.DefaultObjectNameDigitSuffixPattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Builds the letters and digits of the type followed by the index, then makes the result
    /// unique among the target's object names. A type with no letters or digits uses the default
    /// prefix. A type starting with a digit gets that prefix in front, so '3D Model' with index 2
    /// gives the prefix followed by '3DModel2'.
    /// </summary>
    private static string GetUniqueName(OutputTargetDefinition target, string objectType, int index)
    {
        var prefix = new string((objectType ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        if (string.IsNullOrWhiteSpace(prefix))
        {
            prefix = AppSettings.DefaultObjectNameDefaultPrefix;
        }

        if (char.IsDigit(prefix[0]))
        {
            prefix = AppSettings.DefaultObjectNameDefaultPrefix + prefix;
        }

        var candidate = prefix + index;
        var existing = target.Objects.Select(obj => obj.Name);
        return GetUniqueName(candidate, existing);
    }

    /// <summary>
    /// Trims the value, then replaces every character other than letters, digits, '_', '$' and '.'
    /// with '_', so 'Order Date' becomes 'Order_Date'. Blank input gives
    /// DefaultExtractedObjectName. A result not starting with a letter or '_', such as '9Lives' or
    /// '$total', is prefixed with DefaultNameConflictSeparator.
    /// </summary>
    private static string MakeSafeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return AppSettings.DefaultExtractedObjectName;
        }

        var chars = value.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '$' && c != '.')
            {
                chars[i] = '_';
            }
        }

        var cleaned = new string(chars);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = AppSettings.DefaultExtractedObjectName;
        }

        if (!char.IsLetter(cleaned[0]) && cleaned[0] != '_')
        {
            cleaned = AppSettings.DefaultNameConflictSeparator + cleaned;
        }

        return cleaned;
    }

    /// <summary>
    /// Returns the trimmed value when no existing name matches it, ignoring case and surrounding
    /// blanks. Otherwise it appends the separator and the first free counter, starting at 2. With
    /// 'id' and 'Id' plus separator plus 2 already present, 'Id' becomes 'Id' plus separator plus
    /// 3.
    /// </summary>
    private static string GetUniqueName(string value, IEnumerable<string> existing)
    {
        var set = new HashSet<string>(existing.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        var baseName = string.IsNullOrWhiteSpace(value) ? AppSettings.DefaultExtractedObjectName : value.Trim();

        if (!set.Contains(baseName))
        {
            return baseName;
        }

        var counter = 2;
        while (set.Contains(baseName + AppSettings.DefaultNameConflictSeparator + counter))
        {
            counter++;
        }

        return baseName + AppSettings.DefaultNameConflictSeparator + counter;
    }
}
