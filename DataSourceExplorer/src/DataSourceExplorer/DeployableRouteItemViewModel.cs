/*
 * Holds one route from a selected deployable target, optionally narrowed to one of its objects, to
 * an editable destination object name and type. Source identity, labels and the mapping count are
 * read through to the wrapped selection and object on each access. The constructor calls
 * SetAllowedObjectTypes, which can also be called later. It keeps DestinationObjectType inside the
 * allowed list, or picks a default when that list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppUpdates;

namespace DataSourceExplorer;

public sealed class DeployableRouteItemViewModel : ViewModelBase
{
    /// <summary>The object name a route falls back to when neither the target nor its system gives one.</summary>
    public const string DefaultDestinationObjectName = "Output";
    /// <summary>The key field a reference without one points at.</summary>
    public const string IdField = "Id";
    /// <summary>Without a destination preset the package keeps a local copy of each object as a table.</summary>
    public const string LocalCopyObjectType = "Table";
    public const string LocalCopyTargetSystem = "Local";

    private readonly DeployableTargetSelectionViewModel _source;
    private readonly OutputTargetObjectDefinition? _sourceObject;
    private string _destinationObjectName;
    private string _destinationObjectType;
    /// <summary>
    /// Empty only until the constructor's call to SetAllowedObjectTypes replaces it.
    /// </summary>
    private IReadOnlyList<string> _allowedObjectTypes = Array.Empty<string>();

    public DeployableRouteItemViewModel(
        DeployableTargetSelectionViewModel source,
        OutputTargetObjectDefinition? sourceObject,
        string destinationObjectName,
        string destinationObjectType,
        IReadOnlyList<string> allowedObjectTypes)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _sourceObject = sourceObject;
        _destinationObjectName = destinationObjectName;
        _destinationObjectType = destinationObjectType;
        // Runs after _destinationObjectType is stored, so the incoming type survives only if the
        // allowed list contains it or the list is empty.
        SetAllowedObjectTypes(allowedObjectTypes, destinationObjectType);
    }

    public DeployableTargetSelectionViewModel Source => _source;

    public OutputTargetObjectDefinition? SourceObject => _sourceObject;

    public string SourceTargetId => Source.Target.Id;

    public string SourceTargetName => Source.Target.Name;

    public string SourceObjectName => SourceObject?.Name ?? string.Empty;

    /// <summary>
    /// An object name of "Orders" on target "t1" gives "t1::Orders". Without an object name the key
    /// is only the target id.
    /// </summary>
    public string SourceRouteKey => string.IsNullOrWhiteSpace(SourceObjectName)
        ? SourceTargetId
        : SourceTargetId + "::" + SourceObjectName;

    public string SourceTargetSystem => Source.Target.TargetSystem;

    public string SourceDisplayLabel => SourceObject is null
        ? Source.DisplayLabel
        : Source.DisplayLabel + " / " + SourceObject.DisplayLabel;

    public string SourceBadge => Source.TargetSystemBadge;

    public IReadOnlyList<string> AllowedObjectTypes => _allowedObjectTypes;

    /// <summary>
    /// Counts mappings whose data source, table or document, and field or document are all
    /// non-blank. With no source object or null mappings the count is 0; three mappings, one with a
    /// blank field, give 2.
    /// </summary>
    public int MappingCount => (SourceObject?.Mappings ?? []).Count(d =>
        !string.IsNullOrWhiteSpace(d.DataSourceName) &&
        !string.IsNullOrWhiteSpace(d.SourceTableOrDocument) &&
        !string.IsNullOrWhiteSpace(d.SourceFieldOrDocument));

    public bool HasUsableMappings => MappingCount > 0;

    public string MappingSummary => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        LocalizationManager.Instance[LocalizationKeys.Routing.ValidMappingSummary],
        MappingCount);

    public string DestinationObjectName
    {
        get => _destinationObjectName;
        // Null is stored as an empty string, so readers never see null after a set.
        set => Set(ref _destinationObjectName, value ?? string.Empty);
    }

    public string DestinationObjectType
    {
        get => _destinationObjectType;
        set => Set(ref _destinationObjectType, value ?? string.Empty);
    }

    public void SetAllowedObjectTypes(IReadOnlyList<string> allowedObjectTypes, string preferredType)
    {
        // Copied to an array so later changes to the caller's list leave the allowed types alone;
        // null counts as empty.
        _allowedObjectTypes = (allowedObjectTypes ?? Array.Empty<string>()).ToArray();
        Raise(nameof(AllowedObjectTypes));

        if (_allowedObjectTypes.Count == 0)
        {
            // With no allowed types any preferred type is accepted, and a blank one falls back to
            // the registry's execute type.
            DestinationObjectType = string.IsNullOrWhiteSpace(preferredType)
                ? DataSourceRegistry.ExecuteTypeValue
                : preferredType;
            return;
        }

        // Matching ignores case. With allowed ["Table","View"], a current "table" stays; a current
        // "Proc" with preferred "view" becomes "View", and with an unlisted preference it becomes
        // "Table".
        if (!_allowedObjectTypes.Contains(DestinationObjectType, StringComparer.OrdinalIgnoreCase))
        {
            DestinationObjectType = _allowedObjectTypes.FirstOrDefault(d =>
                    string.Equals(d, preferredType, StringComparison.OrdinalIgnoreCase)) ??
                _allowedObjectTypes[0];
        }
    }
}
