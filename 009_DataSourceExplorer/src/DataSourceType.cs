namespace DataSourceExplorer
{
    public enum DataSourceType
    {
        /// <summary>
        /// Unknown is zero, so a default or unset value reads as Unknown.
        /// </summary>
        Unknown = 0,

        // ===== SQL / Server =====
        SqlServer, AzureSqlDatabase, AzureSqlManagedInstance, AzureSynapse,
        /// <summary>
        /// Members have implicit values from their position; inserting or reordering changes the
        /// numbers of all later members, which matters wherever the numeric value is stored.
        /// </summary>
        Oracle, MySql, MariaDb, PostgreSql, Db2, Informix,
        SybaseAse, Teradata, Netezza, SAPHana, SQLite, Firebird, H2,
        ProgressOpenEdge, InterSystemsCache,
        // OLAP/Big Data
        Snowflake, Redshift, BigQuery, Spanner,
        Databricks, Hive, Trino, 

        // ===== NoSQL / Document / KeyValue / Wide-Column =====
        MongoDb, CosmosDb, DynamoDb, Cassandra, Couchbase, CouchDb,
        Redis, Elasticsearch, OpenSearch, Neo4j, ArangoDb, InfluxDb,

        // ===== SaaS / API =====
        Salesforce, Dynamics365Crm, SharePoint, ServiceNow, Workday,
        SapSaaS, SasViya,

        // ===== File / Object Storage =====
        FileSystem, SmbShare, NfsShare, S3, AzureBlob, ADLS, Gcs,

        // ===== Mainframe / Legacy =====
        IBM_i_AS400, IBM_zOS_DB2, VSAM, IMS, CICS,

        // Fallback
        Other,

        // ===== Added later: appended so stored numbers stay as they are =====
        OdbcDsn, OdbcGeneric
    }
}
