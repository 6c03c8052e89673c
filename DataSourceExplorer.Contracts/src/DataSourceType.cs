/*
 * Lists each data source kind the explorer knows, grouped by family, then members added later,
 * then alias names. Values are implicit and count up from Unknown = 0, so a member's number is its
 * position in the list. Aliases get no numbers of their own; each reuses the value of the member
 * it names, so several names can stand for one value.
 */
namespace DataSourceExplorer
{
    public enum DataSourceType
    {
        /// <summary>
        /// Unknown is default(DataSourceType), so an unset field, or the out value of a failed
        /// Enum.TryParse, holds it.
        /// </summary>
        Unknown = 0,

        // ===== SQL / Server =====
        SqlServer, AzureSqlDatabase, AzureSqlManagedInstance, AzureSynapse,
        /// <summary>
        /// Counting from Unknown = 0 gives SqlServer 1, AzureSynapse 4, Oracle 5 and PostgreSql 8;
        /// inserting a member before any of these would shift it and every later number by one.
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
        OdbcDsn, OdbcGeneric,
        Access, AmazonAthena, AnthropicApi, AwsAccount, AwsAurora, AwsOracle, AwsRds, Azure,
        AzureOpenAiApi, AzureSqlMiServicePrincipal, AzureSubscription, Bigtable, Cache, Chroma, ClickHouse, CockroachDb,
        ComdbDB, CouchbaseColumnar, Csv, CsvLink, Cubrid, Custom, DBase, Database,
        Dataverse, DocumentDb, Doris, Dragonfly, Drill, Druid, DuckDb, Exadata,
        Exasol, Excel, Firebird5, Firestore, FlatFile, FoxPro, Ftp, Galera,
        GcpAlloydb, GcpCloudSql, GcpProject, Generic, GenomeEndpoint, GenomeOmnipotentConnector, GitHubSource, GoogleGeminiApi,
        GraphQl, GraphQlGateway, Greenplum, Grpc, GrpcGateway, Hazelcast, HbaseEnsemble, Hexastore,
        HiveSpark, Html, Impala, ImpalaHive, InformixOne, InformixThree, Ingres, Interbase,
        Json, Kafka, KeyDb, LiteFs, MSSQLServerOdbc, Materialize, MaxDb, MemSql,
        Memcached, Memory, Mongodbatlas, Mongodbsrv, None, Notice, OData, OceanBase,
        OleDb, Oodbutter, OpenAiApi, OracleAutonomous, OracleCloud, OracleUnifiedDirectory, Parquet, Percona,
        Pervasive, Pinot, Planetscale, Presto, Prometheus, Provider, QuickBooks, RabbitMq,
        RavenDb, RestApi, S3CompatibleObjectStore, SAPHANA_2, SSAS, SapBw, SapErp, ScyllaDb,
        Sftp, Soap, Solr, Spark, SparkSql, SqlAnywhere, SqlServerBroker, SqlServerEntraClientSecret,
        SqlServerEntraDeviceCode, SqlServerEntraInteractive, SqlServerEntraServicePrincipalCertificate, SqlServerPowerShell, SqlServerWindowsAuth, StarRocks, TarantoolDB, Text,
        Tidb, Timescaledb, Valkey, VectorDB, Vertica, Vitess, Windows, Xml,
        akumuli, arranudb, aster, cognidb, cratedb, csvradar, minisql, reddb, File, Server,
        /// <summary>
        /// Ibm_Informix is the last implicitly numbered member, so new members belong after it and
        /// before the alias block.
        /// </summary>
        Ibm_Informix,

        // ===== Other spellings the desktop app uses: aliases, equal to the member they name =====
        AmazonRedshift = Redshift, AmazonS3 = S3, AwsS3 = S3, ArangoDB = ArangoDb, arangodb = ArangoDb,
        AwsDynamodb = DynamoDb, DynamoDB = DynamoDb, AzureBlobStorage = AzureBlob, AzureCosmosDb = CosmosDb, Cosmos = CosmosDb,
        CosmosDB = CosmosDb, Cosmosdb = CosmosDb, CosmosDbNoSql = CosmosDb, AzureDataLake = ADLS, AzureSql = AzureSqlDatabase,
        Bigquery = BigQuery, GoogleBigQuery = BigQuery, CouchDB = CouchDb, couchbase = Couchbase, DB2 = Db2,
        DatabricksSQL = Databricks, Dynamics365 = Dynamics365Crm, Dynamics = Dynamics365Crm, ElasticSearch = Elasticsearch, GoogleCloudStorage = Gcs,
        GcpGcs = Gcs, Hana = SAPHana, SapHana = SAPHana, SAPHANA = SAPHana,
        InfluxDB = InfluxDb, Influxdb = InfluxDb, IbmI = IBM_i_AS400, ESERIES = IBM_i_AS400, MSSQLServer = SqlServer,
        SQLServer = SqlServer, Mssql = SqlServer, mssql = SqlServer, MariaDB = MariaDb, MongoDB = MongoDb,
        Mongodb = MongoDb, MySQL = MySql, Mysql = MySql, PostgreSQL = PostgreSql, Postgres = PostgreSql,
        Postgresql = PostgreSql, Progress = ProgressOpenEdge, SqLite = SQLite, Sqlite = SQLite, Sybase = SybaseAse,
        /// <summary>
        /// Odbc and ODBC map to OdbcGeneric, not to OdbcDsn.
        /// </summary>
        OracleDatabase = Oracle, Odbc = OdbcGeneric, ODBC = OdbcGeneric, CockroachDB = CockroachDb, GraphQL = GraphQl,
        MemSQL = MemSql, Memsql = MemSql, Scylladb = ScyllaDb, timescaledb = Timescaledb, TimeScale = Timescaledb,
        /// <summary>
        /// ExcelWorkbook equals Excel, so a member written after it with no explicit value would
        /// get Excel plus one, which is already the value of Firebird5.
        /// </summary>
        ApacheKafka = Kafka, MsAccess = Access, CsvFile = Csv, ExcelFile = Excel, ExcelWorkbook = Excel
    }
}
