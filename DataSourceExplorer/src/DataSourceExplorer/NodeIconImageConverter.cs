/*
 * Resolves the bitmap icon for an explorer node and caches loaded bitmaps by URI. GetNodeIcon
 * first tries an explicit icon property. For untyped or GenomeOmnipotentConnector sources it then
 * searches the display name and subtitle for keywords, and finally it maps the DataSourceType to
 * an icon name. Names pass through TryLoad, which wraps them into an absolute URI, and TryLoadUrl,
 * which loads, freezes and caches the bitmap or returns null on failure. The two visibility
 * converters call GetNodeIcon as well, so image and glyph visibility follow the same lookup that
 * Convert uses.
 */
namespace DataSourceExplorer;
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Localization;

public sealed class NodeIconImageConverter : IValueConverter
{
    /// <summary>
    /// The cache is static, so one cache serves every converter instance and caller, and its keys
    /// are whole URIs compared case-insensitively. Only successful loads are stored, so a URI that
    /// failed is tried again on the next call.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> BitmapCache =
        new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null means no image. Convert then leaves the target unchanged, and the visibility converters
    /// collapse the image and show the glyph.
    /// </summary>
    internal static BitmapImage? GetNodeIcon(DataSourceNodeViewModel node)
    {
        // An icon property keyed by ResourceStrings.Bi() overrides every other rule, even for
        // non-source nodes. A value containing ResourceStrings.BJ() is loaded as a complete URI,
        // and any other value is treated as an icon name. If that load fails, the method returns
        // null instead of falling back to the type icon.
        if (node.Model.Properties.TryGetValue(ResourceStrings.Bi(), out var iconImage)
            && !string.IsNullOrWhiteSpace(iconImage))
        {
            var value = iconImage.Trim();
            return value.Contains(ResourceStrings.BJ(), StringComparison.Ordinal) ? TryLoadUrl(value) : TryLoad(value);
        }

        // Non-source nodes get no image unless their Kind equals ResourceStrings.aC() and they
        // carry a real type. For example, such a node typed MySql skips the keyword search, which
        // requires IsDataSource, and gets the MySql icon. The same node typed None returns null
        // here.
        if (!node.IsDataSource && !(node.Kind == ResourceStrings.aC() && node.Type != DataSourceType.None && node.Type != DataSourceType.GenomeOmnipotentConnector))
        {
            return null;
        }

        // A source typed None or GenomeOmnipotentConnector has no type-specific icon, so its icon
        // is guessed from its text instead.
        if (node.IsDataSource && (node.Type == DataSourceType.None || node.Type == DataSourceType.GenomeOmnipotentConnector))
        {
            // Display name and subtitle are joined with ResourceStrings.Bj() and lower-cased once.
            // Every ordinal Contains below therefore ignores the case of the node text, but it
            // matches only lower-case tokens.
            var combined = (node.DisplayName + ResourceStrings.Bj() + node.Subtitle).ToLowerInvariant();
            // Checks run top to bottom and the first token found wins, so text containing two
            // tokens takes the icon of the earlier line, and moving a line changes results.
            // Several lines test more than one token, and some load a name other than the token
            // they matched: a match on ResourceStrings.bc() loads ResourceStrings.bD(). When
            // nothing matches, control falls to the type switch, which gives both of these types
            // ResourceStrings.CA().
            if (combined.Contains(ResourceStrings.BK())) return TryLoad(ResourceStrings.BK());
            if (combined.Contains(ResourceStrings.Bk())) return TryLoad(ResourceStrings.Bk());
            if (combined.Contains(ResourceStrings.BL()) || combined.Contains(ResourceStrings.Bl())) return TryLoad(ResourceStrings.BL());
            if (combined.Contains(ResourceStrings.BM())) return TryLoad(ResourceStrings.BM());
            if (combined.Contains(ResourceStrings.Bm()) || combined.Contains(ResourceStrings.BN())) return TryLoad(ResourceStrings.Bn());
            if (combined.Contains(ResourceStrings.BO())) return TryLoad(ResourceStrings.BO());
            if (combined.Contains(ResourceStrings.Bo())) return TryLoad(ResourceStrings.Bo());
            if (combined.Contains(ResourceStrings.BP())) return TryLoad(ResourceStrings.BP());
            if (combined.Contains(ResourceStrings.Bp())) return TryLoad(ResourceStrings.Bp());
            if (combined.Contains(ResourceStrings.BQ())) return TryLoad(ResourceStrings.BQ());
            if (combined.Contains(ResourceStrings.Bq()) || combined.Contains(ResourceStrings.BR())) return TryLoad(ResourceStrings.Bq());
            if (combined.Contains(ResourceStrings.Br()) || combined.Contains(ResourceStrings.BS())) return TryLoad(ResourceStrings.Br());
            if (combined.Contains(ResourceStrings.Bs())) return TryLoad(ResourceStrings.Bs());
            if (combined.Contains(ResourceStrings.BT())) return TryLoad(ResourceStrings.BT());
            if (combined.Contains(ResourceStrings.Bt())) return TryLoad(ResourceStrings.Bt());
            if (combined.Contains(ResourceStrings.BU())) return TryLoad(ResourceStrings.BU());
            if (combined.Contains(ResourceStrings.Bu())) return TryLoad(ResourceStrings.Bu());
            if (combined.Contains(ResourceStrings.BV()) || combined.Contains(ResourceStrings.Bv())) return TryLoad(ResourceStrings.BV());
            if (combined.Contains(ResourceStrings.BW()) || combined.Contains(ResourceStrings.Bw()) || combined.Contains(ResourceStrings.BX())) return TryLoad(ResourceStrings.BW());
            if (combined.Contains(ResourceStrings.Bx())) return TryLoad(ResourceStrings.Bx());
            if (combined.Contains(ResourceStrings.BY())) return TryLoad(ResourceStrings.BY());
            if (combined.Contains(ResourceStrings.By()) || combined.Contains(ResourceStrings.BZ())) return TryLoad(ResourceStrings.By());
            if (combined.Contains(ResourceStrings.Bz())) return TryLoad(ResourceStrings.Bz());
            if (combined.Contains(ResourceStrings.bA())) return TryLoad(ResourceStrings.bA());
            if (combined.Contains(ResourceStrings.ba())) return TryLoad(ResourceStrings.ba());
            if (combined.Contains(ResourceStrings.bB()) || combined.Contains(ResourceStrings.bb())) return TryLoad(ResourceStrings.bB());
            if (combined.Contains(ResourceStrings.bC())) return TryLoad(ResourceStrings.bC());
            if (combined.Contains(ResourceStrings.bc())) return TryLoad(ResourceStrings.bD());
            if (combined.Contains(ResourceStrings.bd())) return TryLoad(ResourceStrings.bd());
            if (combined.Contains(ResourceStrings.bE())) return TryLoad(ResourceStrings.bE());
            if (combined.Contains(ResourceStrings.be()) || combined.Contains(ResourceStrings.bF())) return TryLoad(ResourceStrings.be());
            if (combined.Contains(ResourceStrings.bf())) return TryLoad(ResourceStrings.bf());
            if (combined.Contains(ResourceStrings.bG()) || combined.Contains(ResourceStrings.bg())) return TryLoad(ResourceStrings.bG());
            if (combined.Contains(ResourceStrings.bH()) || combined.Contains(ResourceStrings.bh())) return TryLoad(ResourceStrings.bH());
            if (combined.Contains(ResourceStrings.bI())) return TryLoad(ResourceStrings.bI());
            if (combined.Contains(ResourceStrings.bi())) return TryLoad(ResourceStrings.bJ());
            if (combined.Contains(ResourceStrings.bj())) return TryLoad(ResourceStrings.bK());
            if (combined.Contains(ResourceStrings.bk()) || combined.Contains(ResourceStrings.bL())) return TryLoad(ResourceStrings.bl());
            if (combined.Contains(ResourceStrings.bM()) || combined.Contains(ResourceStrings.bm())) return TryLoad(ResourceStrings.bM());
            if (combined.Contains(ResourceStrings.bN())) return TryLoad(ResourceStrings.bN());
            if (combined.Contains(ResourceStrings.bn())) return TryLoad(ResourceStrings.bn());
            if (combined.Contains(ResourceStrings.bO()) || combined.Contains(ResourceStrings.bo())) return TryLoad(ResourceStrings.bP());
            if (combined.Contains(ResourceStrings.bp())) return TryLoad(ResourceStrings.bp());
            if (combined.Contains(ResourceStrings.bQ()) || combined.Contains(ResourceStrings.bq())) return TryLoad(ResourceStrings.bQ());
            if (combined.Contains(ResourceStrings.bR())) return TryLoad(ResourceStrings.bR());
            if (combined.Contains(ResourceStrings.br())) return TryLoad(ResourceStrings.br());
            if (combined.Contains(ResourceStrings.bS()) || combined.Contains(ResourceStrings.bs()) || combined.Contains(ResourceStrings.bT())) return TryLoad(ResourceStrings.bt());
            if (combined.Contains(ResourceStrings.bU()) || combined.Contains(ResourceStrings.bu())) return TryLoad(ResourceStrings.bV());
            if (combined.Contains(ResourceStrings.bv())) return TryLoad(ResourceStrings.bv());
            if (combined.Contains(ResourceStrings.bW())) return TryLoad(ResourceStrings.bW());
            if (combined.Contains(ResourceStrings.bw())) return TryLoad(ResourceStrings.bw());
            if (combined.Contains(ResourceStrings.bX()) || combined.Contains(ResourceStrings.bx()) || combined.Contains(ResourceStrings.BY()) || combined.Contains(ResourceStrings.bD())) return TryLoad(ResourceStrings.bx());
            if (combined.Contains(ResourceStrings.bY()) || combined.Contains(ResourceStrings.by()) || combined.Contains(ResourceStrings.bp()) || combined.Contains(ResourceStrings.bo())) return TryLoad(ResourceStrings.bY());
        }

        // Several types share one icon name. MariaDb and Galera both use ResourceStrings.BT(),
        // while RestApi, None, GenomeOmnipotentConnector and any type without a case, such as
        // Unknown, use ResourceStrings.CA(). The None and GenomeOmnipotentConnector cases are
        // reached by sources whose keyword search found nothing. Every branch yields a name, so a
        // node that gets this far always attempts a load.
        var typeIcon = node.Type switch
        {
            DataSourceType.MongoDb => ResourceStrings.Bn(),
            DataSourceType.Couchbase => ResourceStrings.bZ(),
            DataSourceType.ElasticSearch => ResourceStrings.bz(),
            DataSourceType.Neo4j => ResourceStrings.by(),
            DataSourceType.InfluxDb => ResourceStrings.BM(),
            DataSourceType.RabbitMq => ResourceStrings.BK(),
            DataSourceType.ApacheKafka => ResourceStrings.Bk(),
            DataSourceType.GrpcGateway => ResourceStrings.BL(),
            DataSourceType.GraphQlGateway => ResourceStrings.Bp(),
            DataSourceType.Cassandra => ResourceStrings.BQ(),
            DataSourceType.OracleDatabase => ResourceStrings.Bq(),
            DataSourceType.SqlServer => ResourceStrings.Br(),
            DataSourceType.PostgreSql => ResourceStrings.Bs(),
            DataSourceType.MariaDb => ResourceStrings.BT(),
            DataSourceType.MySql => ResourceStrings.Bt(),
            DataSourceType.Database => ResourceStrings.BU(),
            DataSourceType.Redis => ResourceStrings.Bu(),
            DataSourceType.TimeScale => ResourceStrings.BV(),
            DataSourceType.CockroachDb => ResourceStrings.BW(),
            DataSourceType.HiveSpark => ResourceStrings.Bx(),
            DataSourceType.Snowflake => ResourceStrings.BY(),
            DataSourceType.ClickHouse => ResourceStrings.By(),
            DataSourceType.MemSql => ResourceStrings.Bz(),
            DataSourceType.Parquet => ResourceStrings.bA(),
            DataSourceType.SqLite => ResourceStrings.ba(),
            DataSourceType.SapHana => ResourceStrings.bB(),
            DataSourceType.FlatFile => ResourceStrings.BO(),
            DataSourceType.Db2 => ResourceStrings.bC(),
            DataSourceType.Hexastore => ResourceStrings.bD(),
            DataSourceType.HbaseEnsemble => ResourceStrings.bd(),
            DataSourceType.Databricks => ResourceStrings.bE(),
            DataSourceType.Bigquery => ResourceStrings.be(),
            DataSourceType.AmazonAthena => ResourceStrings.bf(),
            DataSourceType.AmazonRedshift => ResourceStrings.bG(),
            DataSourceType.Firebird => ResourceStrings.bH(),
            DataSourceType.Teradata => ResourceStrings.bI(),
            DataSourceType.Vertica => ResourceStrings.bJ(),
            DataSourceType.Sybase => ResourceStrings.bK(),
            DataSourceType.Informix => ResourceStrings.BP(),
            DataSourceType.MsAccess => ResourceStrings.bl(),
            DataSourceType.Excel => ResourceStrings.Bo(),
            DataSourceType.DynamoDb => ResourceStrings.bM(),
            DataSourceType.CosmosDb => ResourceStrings.bN(),
            DataSourceType.Galera => ResourceStrings.BT(),
            DataSourceType.RestApi => ResourceStrings.CA(),
            DataSourceType.OData => ResourceStrings.Ca(),
            DataSourceType.Firestore => ResourceStrings.bR(),
            DataSourceType.Presto => ResourceStrings.br(),
            DataSourceType.Trino => ResourceStrings.bn(),
            DataSourceType.Druid => ResourceStrings.bP(),
            DataSourceType.Pinot => ResourceStrings.bp(),
            DataSourceType.Solr => ResourceStrings.bQ(),
            DataSourceType.Memcached => ResourceStrings.bt(),
            DataSourceType.ArangoDb => ResourceStrings.bV(),
            DataSourceType.RavenDb => ResourceStrings.bv(),
            DataSourceType.Hazelcast => ResourceStrings.bw(),
            DataSourceType.GenomeEndpoint => ResourceStrings.bW(),
            DataSourceType.None => ResourceStrings.CA(),
            DataSourceType.GenomeOmnipotentConnector => ResourceStrings.CA(),
            _ => ResourceStrings.CA()
        };

        return TryLoad(typeIcon);
    }

    /// <summary>
    /// Builds the full URI by putting ResourceStrings.CB() before the name and ResourceStrings.m()
    /// after it. The result shares the one URI cache with explicit icon URIs.
    /// </summary>
    private static BitmapImage? TryLoad(string name)
    {
        return TryLoadUrl(ResourceStrings.CB() + name + ResourceStrings.m());
    }

    private static BitmapImage? TryLoadUrl(string uri)
    {
        try
        {
            // The cache is checked before any parsing, so a repeated URI returns the same frozen
            // instance without further work.
            if (BitmapCache.TryGetValue(uri, out var cached))
            {
                return cached;
            }

            // UriKind.Absolute makes a relative or malformed string throw, and the catch turns
            // that into null.
            var source = new Uri(uri, UriKind.Absolute);
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = source;
            // OnLoad makes the bitmap read all of its data into memory during loading instead of
            // returning to the source later.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the image immutable and usable from any thread. That is what allows
            // one cached instance to be handed to every node sharing the URI.
            image.Freeze();
            BitmapCache[uri] = image;
            return image;
        }
        catch
        {
            // Any failure, whether in parsing, resource lookup or decoding, yields null, and
            // nothing is cached for that URI.
            return null;
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DataSourceNodeViewModel vm)
        {
            // With no icon, Binding.DoNothing keeps the target's current value instead of setting
            // null. The visibility converters hide the image in that case.
            return GetNodeIcon(vm) ?? Binding.DoNothing;
        }

        return Binding.DoNothing;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
