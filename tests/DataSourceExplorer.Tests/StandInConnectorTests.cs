using System.Data;
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System.Text.Json.Nodes;
using DataSourceExplorer.StandIns;
using DataSourceExplorer.Server.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace DataSourceExplorer.Tests;

/// <summary>
/// Connectors whose servers Debian does not ship, run through the engine's composition against
/// their stand-ins: moto's server (S3), azurite (Azure Blob, ADLS) and the HTTP stand-ins
/// in stubs/ (CouchDB, Elasticsearch, InfluxDB 2), on data each test provides. Where no stand-in
/// exists (ArangoDB, a mainframe REST gateway), a loopback listener records what the connector sends.
/// </summary>
public class StandInConnectorTests
{
    private static readonly DseConnectorHost Host = new(new ConfigurationBuilder().Build(), NullLogger<DseConnectorHost>.Instance);
    private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    private static readonly string Moto = Setting("DSE_TEST_MOTO", "http://127.0.0.1:5000");
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task S3_lists_buckets_and_objects_under_a_prefix()
    {
        var bucket = Unique("dse-");
        // Path-style addressing puts the bucket in the URL path, so one host serves every bucket.
        using (var s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"), new AmazonS3Config { ServiceURL = Moto, ForcePathStyle = true }))
        {
            await s3.PutBucketAsync(bucket);
            foreach (var key in new[] { "data/a.csv", "data/b.csv", "logs/x.log" })
                await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = key });
        }

        var cs = $"serviceUrl={Moto};accessKeyId=test;secretAccessKey=test";
        var connector = Host.Resolve(DataSourceType.S3, cs);
        Assert.True(await connector.TestConnectionAsync(cs));
        var table = Assert.Single(await connector.ListTablesAsync(cs), t => t.Name == bucket);
        Assert.Equal(["key", "size", "last_modified_utc"], (await connector.ListColumnsAsync(cs, table)).Select(c => c.Name));
        var all = await connector.QueryAsync(cs, connector.GetSampleQuery(table));
        Assert.Equal(3, all.Rows.Count);
        // The query form is "objects <bucket> prefix <p> limit <n>". Only keys under data/ match.
        var data = await connector.QueryAsync(cs, $"objects {bucket} prefix data/ limit 10");
        Assert.Equal(["data/a.csv", "data/b.csv"], data.Rows.Cast<DataRow>().Select(r => (string)r["key"]));
        // A prefix with no objects gives an empty table, not an error.
        Assert.Empty((await connector.QueryAsync(cs, $"objects {bucket} prefix nomatch/")).Rows);
    }

    [Fact]
    public async Task Azure_blob_and_adls_list_containers_on_azurite()
    {
        // Their query and column names are hidden strings (README): testing and listing run.
        var cs = Setting("DSE_TEST_AZURITE", "UseDevelopmentStorage=true");
        var container = Unique("dse-");
        await new Azure.Storage.Blobs.BlobServiceClient(cs).CreateBlobContainerAsync(container);

        foreach (var type in new[] { DataSourceType.AzureBlob, DataSourceType.ADLS })
        {
            var connector = Host.Resolve(type, cs);
            Assert.True(await connector.TestConnectionAsync(cs));
            Assert.Contains(await connector.ListTablesAsync(cs), t => t.Name == container);
        }

        // A refused listing is reported, not shown as an account without containers or file systems.
        var blobEndpoint = new Azure.Storage.Blobs.BlobServiceClient(cs).Uri;
        // 64 bytes in Base64 keep the string parseable. The failure therefore comes from the
        // server refusing the request, not from building the client.
        var wrongKey = $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={Convert.ToBase64String(new byte[64])};BlobEndpoint={blobEndpoint}";
        foreach (var type in new[] { DataSourceType.AzureBlob, DataSourceType.ADLS })
            await Assert.ThrowsAsync<Azure.RequestFailedException>(() => Host.Resolve(type, wrongKey).ListTablesAsync(wrongKey));
    }

    private static JsonObject Doc(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public async Task CouchDb_lists_databases_reads_documents_and_finds_by_selector()
    {
        using var server = new CouchDbServer(new Dictionary<string, IEnumerable<JsonObject>>
        {
            ["orders"] = [Doc("""{"_id":"o1","qty":3,"item":"pen"}"""), Doc("""{"_id":"o2","qty":12,"item":"ink"}"""), Doc("""{"_id":"o3","qty":30,"item":"pad"}""")],
            ["users"] = [Doc("""{"_id":"u1","name":"Ada"}""")]
        });
        var cs = "URL=" + server.Address;
        var connector = Host.Resolve(DataSourceType.CouchDb, cs);
        Assert.True(await connector.TestConnectionAsync(cs));
        var tables = await connector.ListTablesAsync(cs);
        // Databases come back in this order.
        Assert.Equal(["orders", "users"], tables.Select(t => t.Name));
        // A host list and a bare http address name the same server.
        foreach (var other in new[] { $"Host=127.0.0.1;Port={server.Address.Port};Scheme=http", server.Address.ToString() })
            Assert.Equal(["orders", "users"], (await connector.ListTablesAsync(other)).Select(t => t.Name));
        // The columns of the first database start with _id.
        Assert.Equal("_id", (await connector.ListColumnsAsync(cs, tables[0]))[0].Name);
        var allDocs = await connector.QueryAsync(cs, connector.GetSampleQuery(tables[0]));
        // JSON integers come back as Int64, so the expected value is 3L.
        Assert.Equal(3L, allDocs.Rows[0]["total_rows"]);
        Assert.Equal("ink", (await connector.QueryAsync(cs, "GET /orders/o2")).Rows[0]["item"]);
        // The query form is the database, then a selector in JSON, then a limit. Only qty above 10
        // matches: o2 and o3.
        var found = await connector.QueryAsync(cs, """orders {"qty":{"$gt":10}} limit 5""");
        Assert.Equal(["o2", "o3"], found.Rows.Cast<DataRow>().Select(r => (string)r["_id"]));
    }

    [Fact]
    public async Task Elasticsearch_lists_indices_infers_fields_and_searches()
    {
        using var server = new ElasticsearchServer(new Dictionary<string, IEnumerable<JsonObject>>
        {
            ["logs-2026.01"] = [Doc("""{"level":"info","code":200}"""), Doc("""{"level":"error","code":500,"trace":"x"}""")],
            ["metrics"] = [Doc("""{"cpu":0.5}""")]
        });
        var cs = "URL=" + server.Address;
        var connector = Host.Resolve(DataSourceType.OpenSearch, cs);
        Assert.True(await connector.TestConnectionAsync(cs));
        var tables = await connector.ListTablesAsync(cs);
        Assert.Equal(["logs-2026.01", "metrics"], tables.Select(t => t.Name));
        var columns = await connector.ListColumnsAsync(cs, tables[0]);
        // Fields are sorted by name. trace is missing from one document, so it is nullable.
        Assert.Equal([("code", "number", false), ("level", "string", false), ("trace", "string", true)], columns.Select(c => (c.Name, c.DataType, c.IsNullable)));
        var rows = await connector.QueryAsync(cs, connector.GetSampleQuery(tables[0]));
        Assert.Equal(["info", "error"], rows.Rows.Cast<DataRow>().Select(r => (string)r["level"]));
        // A wildcard index pattern is accepted, and LIMIT 1 holds across the matched indices.
        Assert.Single((await connector.QueryAsync(cs, "SELECT * FROM logs-* LIMIT 1")).Rows);
        var term = await connector.QueryAsync(cs, """logs-2026.01/_search?{"query":{"term":{"level":"error"}}}""");
        Assert.Equal(500L, Assert.Single(term.Rows.Cast<DataRow>())["code"]);
    }

    /// <summary>Answers the paths <c>reply</c> knows with its JSON, others with 404, and records each request.</summary>
    private sealed class Recorder(Func<string, string?> reply) : HttpStandIn
    {
        public List<string> Requests { get; } = [];

        protected override Task HandleAsync(HttpListenerContext context, string[] segments, string body)
        {
            var path = "/" + string.Join('/', segments);
            // Requests are recorded under a lock because handlers may run concurrently.
            lock (Requests) Requests.Add(path + " " + body);
            // Paths that reply does not know get a 404 with a JSON error body.
            return reply(path) is { } json ? WriteAsync(context, 200, "application/json", json) : WriteJsonAsync(context, 404, new { error = true });
        }
    }

    [Fact]
    public async Task ArangoDb_lists_collections_and_runs_aql_in_the_default_database()
    {
        using var server = new Recorder(path => path switch
        {
            "/_db/_system/_api/collection" => """{"result":[{"name":"orders","type":2}]}""",
            "/_db/_system/_api/cursor" => """{"result":[{"qty":3}]}""",
            _ => null
        });
        var cs = "URL=" + server.Address;
        var connector = Host.Resolve(DataSourceType.ArangoDb, cs);
        Assert.Equal("orders", Assert.Single((await connector.QueryAsync(cs, "LIST COLLECTIONS")).Rows.Cast<DataRow>())["name"]);
        Assert.Equal(3L, (await connector.QueryAsync(cs, "AQL FOR d IN orders RETURN d")).Rows[0]["qty"]);
        // The AQL goes to the _system database with a batch size of 1000.
        Assert.Contains("""/_db/_system/_api/cursor {"query":"FOR d IN orders RETURN d","batchSize":1000}""", server.Requests);
    }

    [Fact]
    public async Task Mainframe_rest_adapter_reads_the_table_path_of_a_top_query()
    {
        using var server = new Recorder(path => path == "/api/orders" ? """{"rows":[{"id":1},{"id":2},{"id":3}]}""" : null);
        // The table name in brackets is appended to the base path. TOP 2 keeps two of the three
        // rows.
        var cs = server.Address + "api";
        var rows = await Host.Resolve(DataSourceType.CICS, cs).QueryAsync(cs, "SELECT TOP 2 * FROM [orders]");
        Assert.Equal([1L, 2L], rows.Rows.Cast<DataRow>().Select(r => r["id"]));
    }

    [Fact]
    public async Task InfluxDb_lists_measurements_fields_and_tags_and_queries_points()
    {
        var now = DateTimeOffset.UtcNow;
        var host = new Dictionary<string, string> { ["host"] = "a" };
        using var server = new InfluxDbServer("acme", "secret-token",
        [
            new InfluxPoint("telemetry", "cpu", host, "usage", 0.5, now.AddHours(-3)),
            new InfluxPoint("telemetry", "cpu", host, "usage", 0.7, now.AddHours(-2)),
            new InfluxPoint("telemetry", "cpu", host, "cores", 8L, now.AddHours(-2)),
            new InfluxPoint("telemetry", "mem", host, "free", 1024L, now.AddHours(-1)),
            new InfluxPoint("telemetry", "CPU", host, "usage", 0.9, now.AddHours(-1)),
            new InfluxPoint("archive", "cpu", host, "usage", 0.1, now.AddDays(-400))
        ]);
        var cs = $"URL={server.Address};Token=secret-token;Org=acme";
        var connector = Host.Resolve(DataSourceType.InfluxDb, cs);
        Assert.True(await connector.TestConnectionAsync(cs));
        var tables = await connector.ListTablesAsync(cs);
        // Names compare by case, so "CPU" and "cpu" are distinct, and "CPU" sorts first. archive,
        // whose only point is 400 days old, is listed as a bare bucket with an empty schema.
        Assert.Equal([("archive", "", "Bucket"), ("CPU", "telemetry", "Measurement"), ("cpu", "telemetry", "Measurement"), ("mem", "telemetry", "Measurement")], tables.Select(t => (t.Name, t.Schema, t.Kind)));
        // Index 2 is the lowercase cpu.
        var cpu = tables[2];
        // Fields are typed object and the tag host is typed string.
        Assert.Equal([("SourceValue", "string"), ("FieldName", "string"), ("cores", "object"), ("usage", "object"), ("host", "string")], (await connector.ListColumnsAsync(cs, cpu)).Select(c => (c.Name, c.DataType)));
        var sample = await connector.QueryAsync(cs, connector.GetSampleQuery(cpu));
        // Three rows: the two usage points and the one cores point. "CPU" is not included.
        Assert.Equal(3, sample.Rows.Count);
        // With 1 as the third argument, one point per field comes back: 8 for cores and 0.5 for
        // usage.
        var points = await connector.QueryAsync(cs, "db.query(\"telemetry\", \"cpu\", 1)");
        Assert.Equal([8L, 0.5], points.Rows.Cast<DataRow>().Select(r => r["_value"]));
        // A wrong token yields an Error row rather than an exception.
        Assert.StartsWith("Error", (string)(await connector.QueryAsync(cs.Replace("secret-token", "wrong"), "db.query(\"telemetry\", 5)")).Rows[0][0]);
    }
}
