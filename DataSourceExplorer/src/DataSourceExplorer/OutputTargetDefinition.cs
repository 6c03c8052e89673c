/*
 * Defines the serializable model of an output target: a target with its target system and
 * normalization mode, a list of objects each carrying field mappings, and a list of relationships
 * between object fields. Each class is a data contract whose members are written in their declared
 * Order, and each offers a DeepClone that copies nested collections so an edited copy shares no
 * lists with the original. Labels and badges are computed on read from the stored values, with
 * badges looked up through DataSourceRegistry.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using AppUpdates;

namespace DataSourceExplorer
{
    [DataContract]
    public sealed class OutputTargetDefinition
    {
        /// <summary>
        /// Initializers give each newly constructed target a unique hyphenated GUID id and the
        /// defaults OutputTargetNormalizer also uses; DataContractSerializer does not run
        /// initializers when deserializing, so members absent from the data can come back null
        /// until EnsureDefaults runs.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("D");
        private string _name = "New Target";
        private string _targetSystem = "Warehouse";
        private ObservableCollection<OutputTargetObjectDefinition> _objects = new();
        private string _normalizationMode = "Balanced";
        private ObservableCollection<OutputTargetRelationshipDefinition> _relationships = new();

        [DataMember(Order = 1)]
        public string Id
        {
            get => _id;
            set => _id = value;
        }

        [DataMember(Order = 2)]
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        [DataMember(Order = 3)]
        public string TargetSystem
        {
            get => _targetSystem;
            set => _targetSystem = value;
        }

        [DataMember(Order = 4)]
        public ObservableCollection<OutputTargetObjectDefinition> Objects
        {
            get => _objects;
            set => _objects = value;
        }

        [DataMember(Order = 5)]
        public string NormalizationMode
        {
            get => _normalizationMode;
            set => _normalizationMode = value;
        }

        [DataMember(Order = 6)]
        public ObservableCollection<OutputTargetRelationshipDefinition> Relationships
        {
            get => _relationships;
            set => _relationships = value;
        }

        /// <summary>
        /// Leaves out the bracket when TargetSystem is blank; Name "Sales" with TargetSystem
        /// "Warehouse" gives "Sales [Warehouse]".
        /// </summary>
        public string DisplayLabel => string.IsNullOrWhiteSpace(TargetSystem)
            ? Name
            : $"{Name} [{TargetSystem}]";

        /// <summary>
        /// Looked up again on every read from the current TargetSystem.
        /// </summary>
        public string TargetSystemBadge => DataSourceRegistry.GetBadge(TargetSystem);

        /// <summary>
        /// Clones each object and relationship into new collections without null checks, so both
        /// lists must be free of null entries, as NormalizeTarget ensures; the copy keeps the same
        /// Id.
        /// </summary>
        public OutputTargetDefinition DeepClone()
        {
            return new OutputTargetDefinition
            {
                Id = Id,
                Name = Name,
                TargetSystem = TargetSystem,
                Objects = new ObservableCollection<OutputTargetObjectDefinition>(
                    Objects.Select(a => a.DeepClone())),
                NormalizationMode = NormalizationMode,
                Relationships = new ObservableCollection<OutputTargetRelationshipDefinition>(
                    Relationships.Select(a => a.DeepClone()))
            };
        }

        public override string ToString() => DisplayLabel;
    }

    /// <summary>
    /// One output object with its field mappings; the "NewObject" and "Table" defaults match those
    /// OutputTargetNormalizer applies.
    /// </summary>
    [DataContract]
    public sealed class OutputTargetObjectDefinition
    {
        private string _name = "NewObject";
        private string _objectType = "Table";
        private ObservableCollection<OutputTargetFieldMapping> _mappings = new();

        [DataMember(Order = 1)]
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        [DataMember(Order = 2)]
        public string ObjectType
        {
            get => _objectType;
            set => _objectType = value;
        }

        [DataMember(Order = 3)]
        public ObservableCollection<OutputTargetFieldMapping> Mappings
        {
            get => _mappings;
            set => _mappings = value;
        }

        /// <summary>
        /// Name "Customers" with ObjectType "Table" reads "Customers (Table)".
        /// </summary>
        public string DisplayLabel => $"{Name} ({ObjectType})";

        public string ObjectTypeBadge => DataSourceRegistry.GetObjectTypeLabel(ObjectType);

        /// <summary>
        /// Clones every mapping into a new collection, so editing the copy's mappings leaves the
        /// original untouched; Mappings must not be null or hold nulls here.
        /// </summary>
        public OutputTargetObjectDefinition DeepClone()
        {
            return new OutputTargetObjectDefinition
            {
                Name = Name,
                ObjectType = ObjectType,
                Mappings = new ObservableCollection<OutputTargetFieldMapping>(
                    Mappings.Select(a => a.DeepClone()))
            };
        }

        public override string ToString() => DisplayLabel;
    }

    /// <summary>
    /// A link from one object's field to another's, with a cardinality string, a confidence score
    /// and a free-text basis.
    /// </summary>
    [DataContract]
    public sealed class OutputTargetRelationshipDefinition
    {
        private string _fromObject = string.Empty;
        private string _fromField = string.Empty;
        private string _toObject = string.Empty;
        private string _toField = string.Empty;
        /// <summary>
        /// New relationships start as "many-to-one" with Confidence 0.
        /// </summary>
        private string _cardinality = "many-to-one";
        private double _confidence;
        private string _basis = string.Empty;

        [DataMember(Order = 1)]
        public string FromObject
        {
            get => _fromObject;
            set => _fromObject = value;
        }

        [DataMember(Order = 2)]
        public string FromField
        {
            get => _fromField;
            set => _fromField = value;
        }

        [DataMember(Order = 3)]
        public string ToObject
        {
            get => _toObject;
            set => _toObject = value;
        }

        [DataMember(Order = 4)]
        public string ToField
        {
            get => _toField;
            set => _toField = value;
        }

        [DataMember(Order = 5)]
        public string Cardinality
        {
            get => _cardinality;
            set => _cardinality = value;
        }

        [DataMember(Order = 6)]
        public double Confidence
        {
            get => _confidence;
            set => _confidence = value;
        }

        [DataMember(Order = 7)]
        public string Basis
        {
            get => _basis;
            set => _basis = value;
        }

        /// <summary>
        /// An Orders.CustomerId to Customers.Id link reads "Orders.CustomerId → Customers.Id
        /// [many-to-one]".
        /// </summary>
        public string DisplayLabel => $"{FromObject}.{FromField} → {ToObject}.{ToField} [{Cardinality}]";

        /// <summary>
        /// MemberwiseClone gives a full copy because the fields are only immutable strings and a
        /// double.
        /// </summary>
        public OutputTargetRelationshipDefinition DeepClone() => (OutputTargetRelationshipDefinition)MemberwiseClone();
    }

    /// <summary>
    /// Maps one source field, named by data source, table or document and field, to a target field
    /// with its type, nullability and key flags; only the two status properties go through the base
    /// class's Set.
    /// </summary>
    [DataContract]
    public sealed class OutputTargetFieldMapping : ViewModelBase
    {
        private string _dataSourceType = string.Empty;
        private string _dataSourceName = string.Empty;
        private string _sourceTableOrDocument = string.Empty;
        private string _sourceFieldOrDocument = string.Empty;
        private string _targetField = string.Empty;
        private string _dataType = string.Empty;
        private bool _isNullable;
        private bool _isPrimaryKey;
        private bool _isForeignKey;
        private string _references = string.Empty;
        private string _sourceSchema = string.Empty;
        /// <summary>
        /// Table kind starts as "Unknown" while the other text fields start empty.
        /// </summary>
        private string _sourceTableKind = "Unknown";
        private string _sourceStatus = string.Empty;
        private string _sourceStatusDetail = string.Empty;

        [DataMember(Order = 1)]
        public string DataSourceType
        {
            get => _dataSourceType;
            set => _dataSourceType = value;
        }

        [DataMember(Order = 2)]
        public string DataSourceName
        {
            get => _dataSourceName;
            set => _dataSourceName = value;
        }

        [DataMember(Order = 3)]
        public string SourceTableOrDocument
        {
            get => _sourceTableOrDocument;
            set => _sourceTableOrDocument = value;
        }

        [DataMember(Order = 4)]
        public string SourceFieldOrDocument
        {
            get => _sourceFieldOrDocument;
            set => _sourceFieldOrDocument = value;
        }

        [DataMember(Order = 5)]
        public string TargetField
        {
            get => _targetField;
            set => _targetField = value;
        }

        [DataMember(Order = 6)]
        public string DataType
        {
            get => _dataType;
            set => _dataType = value;
        }

        [DataMember(Order = 7)]
        public bool IsNullable
        {
            get => _isNullable;
            set => _isNullable = value;
        }

        [DataMember(Order = 8)]
        public bool IsPrimaryKey
        {
            get => _isPrimaryKey;
            set => _isPrimaryKey = value;
        }

        [DataMember(Order = 9)]
        public bool IsForeignKey
        {
            get => _isForeignKey;
            set => _isForeignKey = value;
        }

        [DataMember(Order = 10)]
        public string References
        {
            get => _references;
            set => _references = value;
        }

        [DataMember(Order = 11)]
        public string SourceSchema
        {
            get => _sourceSchema;
            set => _sourceSchema = value;
        }

        [DataMember(Order = 12)]
        public string SourceTableKind
        {
            get => _sourceTableKind;
            set => _sourceTableKind = value;
        }

        /// <summary>
        /// SourceStatus and SourceStatusDetail carry no DataMember attribute, so the data contract
        /// leaves them out of serialized output.
        /// </summary>
        public string SourceStatus
        {
            get => _sourceStatus;
            set => Set(ref _sourceStatus, value);
        }

        public string SourceStatusDetail
        {
            get => _sourceStatusDetail;
            set => Set(ref _sourceStatusDetail, value);
        }

        /// <summary>
        /// Joins table and field with a dot, or shows just the field when no table is given:
        /// "Orders" and "Total" give "Orders.Total", an empty table gives "Total".
        /// </summary>
        public string SourceDisplay => string.IsNullOrWhiteSpace(SourceTableOrDocument)
            ? SourceFieldOrDocument
            : $"{SourceTableOrDocument}.{SourceFieldOrDocument}";

        /// <summary>
        /// Shallow memberwise copy; the fields declared here are strings and bools, so none of them
        /// is shared mutably, and the current SourceStatus values carry over too.
        /// </summary>
        public OutputTargetFieldMapping DeepClone() => (OutputTargetFieldMapping)MemberwiseClone();
    }
}
