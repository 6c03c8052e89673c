/*
 * Holds the settings for a container engine endpoint, all plain read/write properties with
 * defaults, and decides per DataSourceType whether that type is routed to it. ShouldRoute combines
 * Enabled, RouteMode and RemoteDataSourceTypes. Enabled and Unknown are checked first, then the
 * normalized mode selects a rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DataSourceExplorer.Configuration;

public sealed class ContainerEngineSettings
{
    private bool enabled;

    public bool Enabled
    {
        get => this.enabled;
        set => this.enabled = value;
    }

    private string baseUrl = "http://127.0.0.1:8090";

    public string BaseUrl
    {
        get => this.baseUrl;
        set => this.baseUrl = value;
    }

    private string apiKey = string.Empty;

    public string ApiKey
    {
        get => this.apiKey;
        set => this.apiKey = value;
    }

    /// <summary>
    /// Matched case-insensitively by ShouldRoute; the default "SelectedTypes" routes only the types
    /// named in RemoteDataSourceTypes.
    /// </summary>
    private string routeMode = "SelectedTypes";

    public string RouteMode
    {
        get => this.routeMode;
        set => this.routeMode = value;
    }

    private int timeoutSeconds = 120;

    public int TimeoutSeconds
    {
        get => this.timeoutSeconds;
        set => this.timeoutSeconds = value;
    }

    private List<string> remoteDataSourceTypes = new();

    public List<string> RemoteDataSourceTypes
    {
        get => this.remoteDataSourceTypes;
        set => this.remoteDataSourceTypes = value;
    }

    public bool ShouldRoute(DataSourceType type)
    {
        // Disabled settings or an Unknown type never route, whatever the mode says.
        if (!this.Enabled || type == DataSourceType.Unknown)
        {
            return false;
        }

        // Null becomes empty, and trimming plus lowercasing lets " AllRemote " match "allremote".
        var mode = (RouteMode ?? string.Empty).Trim().ToLowerInvariant();
        if (mode is "off" or "none" or "local")
        {
            return false;
        }

        if (mode == "allremote")
        {
            return true;
        }

        if (mode == "selectedtypes")
        {
            // Entries are parsed as enum names ignoring case, and entries that fail to parse are
            // skipped: with ["oracle", "bogus"] and type Oracle this returns true.
            return this.RemoteDataSourceTypes.Any(value => Enum.TryParse<DataSourceType>(value, true, out var parsed) && parsed == type);
        }

        // Any other mode value, including an empty one, falls through to this fixed set of types.
        return type is DataSourceType.Sybase or DataSourceType.Progress or DataSourceType.MsAccess or DataSourceType.Firebird or DataSourceType.Db2 or DataSourceType.MaxDb
            or DataSourceType.Oracle or DataSourceType.SqlServer or DataSourceType.MySql or DataSourceType.MariaDb or DataSourceType.PostgreSql or DataSourceType.Cassandra
            or DataSourceType.SQLite or DataSourceType.MongoDB or DataSourceType.Redis or DataSourceType.InfluxDB or DataSourceType.CouchDB or DataSourceType.Excel
            or DataSourceType.Neo4j or DataSourceType.Teradata or DataSourceType.Snowflake or DataSourceType.BigQuery or DataSourceType.Redshift or DataSourceType.Oodbutter
            or DataSourceType.Informix or DataSourceType.Cosmos or DataSourceType.VectorDB or DataSourceType.Chroma or DataSourceType.CouchbaseColumnar or DataSourceType.ImpalaHive;
    }
}
