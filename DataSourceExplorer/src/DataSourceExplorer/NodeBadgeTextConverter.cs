/*
 * Chooses the short badge text shown for an explorer node. A non-blank custom badge in the node's
 * properties wins outright. Otherwise, nodes that are not data sources get the
 * ResourceStrings.ag() value, and untyped custom sources get a badge of their own. Every other
 * source is looked up by its DataSourceType, and types without a case get the same
 * ResourceStrings.ag() value. The converter works one way only: ConvertBack never writes a value
 * back to the source.
 */
namespace DataSourceExplorer;
using System;
using System.Windows.Data;
using Localization;

public sealed class NodeBadgeTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not DataSourceNodeViewModel vm)
        {
            vm = value as DataSourceNodeViewModel;
        }

        // Anything that is not a DataSourceNodeViewModel, including null, leaves vm null here and
        // gets the ResourceStrings.ag() value.
        if (vm == null)
        {
            return ResourceStrings.ag();
        }

        // The property keyed by ResourceStrings.U() overrides every later rule, even for nodes
        // that are not data sources. A missing, empty or whitespace-only value is ignored, and the
        // value that is used has its surrounding spaces trimmed.
        if (vm.Model.Properties.TryGetValue(ResourceStrings.U(), out var customBadge) && !string.IsNullOrWhiteSpace(customBadge))
        {
            return customBadge.Trim();
        }

        // This check comes after the custom badge, so a non-source node can still carry one, but
        // before any type lookup.
        if (!vm.IsDataSource)
        {
            return ResourceStrings.ag();
        }

        // An untyped or undetected (Unknown) source marked custom gets its own badge. One not marked
        // custom falls through to the switch, where neither has a case and gets the default.
        if (vm.Type is DataSourceType.None or DataSourceType.Unknown && vm.IsCustomDataSource)
        {
            return ResourceStrings.aI();
        }

        // Types with no case here fall to the default and get the ResourceStrings.ag() value.
        // These include Neo4j, Redis, TimeScale, CockroachDb, MemSql and Database, plus None or
        // Unknown when not marked custom. A new DataSourceType needs a case here to show a badge
        // of its own.
        return vm.Type switch
        {
            DataSourceType.MongoDb => ResourceStrings.ai(),
            DataSourceType.Couchbase => ResourceStrings.aJ(),
            DataSourceType.ElasticSearch => ResourceStrings.aj(),
            DataSourceType.InfluxDb => ResourceStrings.aK(),
            DataSourceType.GrpcGateway => ResourceStrings.ak(),
            DataSourceType.RabbitMq => ResourceStrings.aL(),
            DataSourceType.ApacheKafka => ResourceStrings.al(),
            DataSourceType.MySql => ResourceStrings.aM(),
            DataSourceType.GraphQlGateway => ResourceStrings.am(),
            DataSourceType.Cassandra => ResourceStrings.aN(),
            DataSourceType.OracleDatabase => ResourceStrings.an(),
            DataSourceType.SqlServer => ResourceStrings.aO(),
            DataSourceType.PostgreSql => ResourceStrings.ao(),
            DataSourceType.MariaDb => ResourceStrings.aP(),
            DataSourceType.HiveSpark => ResourceStrings.ap(),
            DataSourceType.Snowflake => ResourceStrings.aQ(),
            DataSourceType.ClickHouse => ResourceStrings.aq(),
            DataSourceType.Parquet => ResourceStrings.aR(),
            DataSourceType.SqLite => ResourceStrings.ar(),
            DataSourceType.SapHana => ResourceStrings.aS(),
            DataSourceType.FlatFile => ResourceStrings.@as(),
            DataSourceType.Db2 => ResourceStrings.aT(),
            DataSourceType.Hexastore => ResourceStrings.at(),
            DataSourceType.HbaseEnsemble => ResourceStrings.aU(),
            DataSourceType.Databricks => ResourceStrings.au(),
            DataSourceType.Bigquery => ResourceStrings.aV(),
            DataSourceType.AmazonAthena => ResourceStrings.av(),
            DataSourceType.AmazonRedshift => ResourceStrings.aW(),
            DataSourceType.Firebird => ResourceStrings.aw(),
            DataSourceType.Teradata => ResourceStrings.aX(),
            DataSourceType.Vertica => ResourceStrings.ax(),
            DataSourceType.Sybase => ResourceStrings.aY(),
            DataSourceType.Excel => ResourceStrings.ay(),
            DataSourceType.Informix => ResourceStrings.aZ(),
            DataSourceType.MsAccess => ResourceStrings.az(),
            DataSourceType.DynamoDb => ResourceStrings.BA(),
            DataSourceType.CosmosDb => ResourceStrings.Ba(),
            DataSourceType.Galera => ResourceStrings.BB(),
            DataSourceType.RestApi => ResourceStrings.Bb(),
            DataSourceType.Trino => ResourceStrings.BC(),
            DataSourceType.Druid => ResourceStrings.Bc(),
            DataSourceType.Pinot => ResourceStrings.BD(),
            DataSourceType.Solr => ResourceStrings.Bd(),
            DataSourceType.OData => ResourceStrings.BE(),
            DataSourceType.Firestore => ResourceStrings.Be(),
            DataSourceType.Presto => ResourceStrings.BF(),
            DataSourceType.Memcached => ResourceStrings.Bf(),
            DataSourceType.ArangoDb => ResourceStrings.BG(),
            DataSourceType.RavenDb => ResourceStrings.Bg(),
            DataSourceType.Hazelcast => ResourceStrings.BH(),
            DataSourceType.GenomeEndpoint => ResourceStrings.Bh(),
            DataSourceType.GenomeOmnipotentConnector => ResourceStrings.BI(),
            _ => ResourceStrings.ag()
        };
    }

    /// <summary>
    /// Returning Binding.DoNothing tells WPF to leave the bound source unchanged, so a two-way
    /// binding never writes the badge back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
