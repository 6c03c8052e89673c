using System.Collections.ObjectModel;

namespace DataSourceExplorer;

/// <summary>
/// A tree node over a <see cref="DataSourceNode"/>. Child view models are made from the model's
/// children the first time they are needed (expanding, reading Children, or adding), so large
/// trees are built only as far as they are shown.
/// </summary>
public sealed class DataSourceNodeViewModel : ViewModelBase
{
    private readonly ObservableCollection<DataSourceNodeViewModel> children = new();
    private bool childrenMaterialized;
    private DataSourceType type;
    private bool isExpanded;
    private bool isSelected;
    private string? localEndpointStatus;
    private string? localEndpointStatusDetail;
    private DateTimeOffset? localEndpointLastCheckedUtc;

    public DataSourceNodeViewModel(DataSourceNode model, DataSourceNodeViewModel? parent)
    {
        Model = model;
        Parent = parent;
        type = model.Type;
    }

    public DataSourceNode Model { get; }

    public DataSourceNodeViewModel? Parent { get; }

    public ObservableCollection<DataSourceNodeViewModel> Children
    {
        get
        {
            EnsureChildrenMaterialized();
            return children;
        }
    }

    public string DisplayName => Model.DisplayName;

    /// <summary>Starts as the model's type; a later classification (detection) can change it.</summary>
    public DataSourceType Type => type;

    public string Kind => Model.Kind;

    public string Subtitle => Model.Subtitle;

    /// <summary>
    /// This node, for the tree's icon, badge and subtitle converters, which read several of its
    /// properties. It is raised whenever those change, so the converters run again.
    /// </summary>
    public DataSourceNodeViewModel Presentation => this;

    public string? ConnectionString
    {
        get => Model.ConnectionString;
        set
        {
            if (Model.ConnectionString == value) return;
            Model.ConnectionString = value;
            Raise();
            Raise(nameof(HasConnection));
        }
    }

    public bool HasConnection => !string.IsNullOrWhiteSpace(Model.ConnectionString);

    /// <summary>The help topic F1 and the support chat open for this node: mainframe sources have their own.</summary>
    public string HelpTopicId => Type is DataSourceType.IBM_i_AS400 or DataSourceType.IBM_zOS_DB2 or DataSourceType.VSAM or DataSourceType.IMS or DataSourceType.CICS
        ? Services.HelpContentService.MainframeTopicId
        : IsTable || IsColumn ? Services.HelpContentService.SmartBrowseTopicId : Services.HelpContentService.ConnectTopicId;

    /// <summary>A data source node, or a discovered node that can be connected to (an instance or endpoint with a connection string).</summary>
    public bool IsDataSource => IsDataSourceNode(Model);

    internal static bool IsDataSourceNode(DataSourceNode node) =>
        node.Kind == NodeKinds.DataSource || (!string.IsNullOrWhiteSpace(node.ConnectionString) && node.Kind != NodeKinds.Table && node.Kind != NodeKinds.Column);
    public bool IsTable => Kind == NodeKinds.Table;
    public bool IsGraph => Kind == NodeKinds.Graph;
    public bool IsColumn => Kind == NodeKinds.Column;
    public bool IsPlaceholder => Kind == NodeKinds.Placeholder;

    /// <summary>The custom sources' group (flagged IsCustom) and each source the user added to it (with its CustomSourceId).</summary>
    public bool IsCustomDataSource => Model.Properties.ContainsKey(AppTextKeys.CustomSourceId) ||
        (Model.Properties.TryGetValue(AppTextKeys.IsCustom, out var value) && bool.TryParse(value, out var isCustom) && isCustom);

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (value) EnsureChildrenMaterialized();
            Set(ref isExpanded, value);
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set => Set(ref isSelected, value);
    }

    public string? LocalEndpointStatus => localEndpointStatus;
    public string? LocalEndpointStatusDetail => localEndpointStatusDetail;
    public DateTimeOffset? LocalEndpointLastCheckedUtc => localEndpointLastCheckedUtc;
    public bool HasLocalEndpointStatus => !string.IsNullOrWhiteSpace(localEndpointStatus);
    public bool HasLocalEndpointLastChecked => localEndpointLastCheckedUtc.HasValue;

    public void EnsureChildrenMaterialized()
    {
        if (childrenMaterialized) return;
        childrenMaterialized = true;
        foreach (var child in Model.Children) children.Add(new DataSourceNodeViewModel(child, this));
    }

    public void AddChild(DataSourceNode child)
    {
        EnsureChildrenMaterialized();
        Model.Children.Add(child);
        children.Add(new DataSourceNodeViewModel(child, this));
    }

    public void SetChildren(IEnumerable<DataSourceNode> newChildren)
    {
        var list = newChildren.ToList();
        Model.Children.Clear();
        Model.Children.AddRange(list);
        childrenMaterialized = false;
        children.Clear();
        EnsureChildrenMaterialized();
    }

    public void UpdateDisplayName(string displayName)
    {
        Model.DisplayName = displayName;
        Raise(nameof(DisplayName));
        Raise(nameof(Presentation));
    }

    public void UpdateClassification(DataSourceType newType, string subtitle, string description)
    {
        type = newType;
        Model.Subtitle = subtitle;
        Model.Description = description;
        Raise(nameof(Type));
        Raise(nameof(Subtitle));
        Raise(nameof(Presentation));
    }

    public void SetLocalEndpointStatus(string status, string? detail, DateTimeOffset checkedAt)
    {
        localEndpointStatus = status;
        localEndpointStatusDetail = detail;
        localEndpointLastCheckedUtc = checkedAt.ToUniversalTime();
        RaiseEndpointStatus();
    }

    public void ClearLocalEndpointStatus()
    {
        localEndpointStatus = null;
        localEndpointStatusDetail = null;
        localEndpointLastCheckedUtc = null;
        RaiseEndpointStatus();
    }

    /// <summary>
    /// After a language change: the texts shown for this node and its loaded children are derived
    /// through converters, so their properties are raised again for the converters to rerun.
    /// </summary>
    public void RefreshLocalizedPresentationRecursive()
    {
        Raise(nameof(DisplayName));
        Raise(nameof(Subtitle));
        Raise(nameof(Type));
        Raise(nameof(Presentation));
        RaiseEndpointStatus();
        if (!childrenMaterialized) return;
        foreach (var child in children) child.RefreshLocalizedPresentationRecursive();
    }

    private void RaiseEndpointStatus()
    {
        Raise(nameof(LocalEndpointStatus));
        Raise(nameof(LocalEndpointStatusDetail));
        Raise(nameof(LocalEndpointLastCheckedUtc));
        Raise(nameof(HasLocalEndpointStatus));
        Raise(nameof(HasLocalEndpointLastChecked));
    }
}
