/*
 * Hosts the connector engine as a minimal web API. A single middleware gates every /api request on
 * an API key and on the container license, and it writes an audit entry for every request. The
 * endpoints resolve a connector from the request's type and connection string and forward the call
 * to it. The connector host, license service and audit log are singletons shared by all requests.
 * A type with no matching connector gives 404, and connector exceptions become 502 problem
 * responses with a sanitised message.
 */
using System.Diagnostics;
using System.Reflection;
using DataSourceExplorer;
using DataSourceExplorer.Server.Services;
using Microsoft.Extensions.Configuration;

var builder = WebApplication.CreateBuilder(args);
// JSON uses camelCase names, accepts any property-name casing on input, and writes enums as
// camelCase strings while still reading integer values.
builder.Services.ConfigureHttpJsonOptions(options => { options.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase; options.SerializerOptions.PropertyNameCaseInsensitive = true; options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, allowIntegerValues: true)); });
builder.Services.AddSingleton<DseConnectorHost>();
builder.Services.AddSingleton<ContainerLicenseService>();
builder.Services.AddSingleton<DseAuditLog>();
var app = builder.Build();
var config = app.Configuration;
var startupLogger = app.Logger;
var configuredApiKey = (config["DSE_API_KEY"] ?? string.Empty).Trim();
// Only the literal false, in any casing, turns the key check off; a missing or different value
// keeps it on.
var requireApiKey = !string.Equals(config["DSE_API_KEY_REQUIRED"], "false", StringComparison.OrdinalIgnoreCase);
if (requireApiKey && string.IsNullOrWhiteSpace(configuredApiKey))
    startupLogger.LogWarning("DSE_API_KEY is not configured. API requests will be rejected until a key is supplied.");

// Checks run in order: API key, then license, then the endpoint. No configured key gives 503
// before any header is read, a wrong or absent X-DSE-API-Key gives 401, and a refused license
// gives 403 carrying its state. Paths outside /api, such as / and /health, skip both checks. The
// finally block audits every request, including rejected ones, recording method and path, final
// status code, elapsed milliseconds and remote address.
app.Use(async (context, next) => { var sw = Stopwatch.StartNew(); try { if (context.Request.Path.StartsWithSegments("/api")) { if (requireApiKey) { if (string.IsNullOrWhiteSpace(configuredApiKey)) { context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable; await context.Response.WriteAsJsonAsync(new { error = "DSE container API authentication is not configured." }); return; } var supplied = context.Request.Headers["X-DSE-API-Key"].FirstOrDefault() ?? string.Empty; if (!DseServerSecurity.FixedTimeEquals(supplied, configuredApiKey)) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; await context.Response.WriteAsJsonAsync(new { error = "Unauthorized." }); return; } } var license = context.RequestServices.GetRequiredService<ContainerLicenseService>().Evaluate(); if (!license.IsAllowed) { context.Response.StatusCode = StatusCodes.Status403Forbidden; await context.Response.WriteAsJsonAsync(new { error = "DSE license validation failed for the container engine.", state = license.State }); return; } } await next(); } finally { sw.Stop(); context.RequestServices.GetRequiredService<DseAuditLog>().Write(context.Request.Method + " " + context.Request.Path, context.Response.StatusCode, sw.ElapsedMilliseconds, null, context.Connection.RemoteIpAddress?.ToString()); } });
app.MapGet("/", () => Results.Ok(new { name = "Data Source Explorer Container Engine", version = "1", health = "/health", connectors = "/api/v1/connectors" }));
// Health reports license-required instead of failing, and it re-evaluates the license on every
// call.
app.MapGet("/health", (DseConnectorHost host, ContainerLicenseService licenses) => { var license = licenses.Evaluate(); var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"; return Results.Ok(new DseContainerHealthResponse { Status = license.IsAllowed ? "healthy" : "license-required", ApplicationVersion = version, LicenseStatus = license.State, ConnectorCount = host.Connectors.Count, Utc = DateTimeOffset.UtcNow }); });
// Connectors are listed sorted by name ignoring case, together with any plugin load errors the
// host recorded.
app.MapGet("/api/v1/connectors", (DseConnectorHost host) => Results.Ok(new DseConnectorListResponse { Connectors = host.Connectors.Select(c => new DseConnectorDescriptor { Name = c.Name, TypeName = c.GetType().FullName ?? c.GetType().Name, AssemblyName = c.GetType().Assembly.GetName().Name ?? string.Empty }).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList(), PluginLoadErrors = host.PluginLoadErrors.ToList() }));
// Resolve returning null gives 404; any exception from the connector is turned into a 502 through
// Problem.
app.MapPost("/api/v1/connectors/test", async (DseConnectorRequest request, DseConnectorHost host) => { var connector = host.Resolve(request.Type, request.ConnectionString); if (connector is null) return Results.NotFound(new { error = $"No DSE connector is available for {request.Type}." }); try { var ok = await connector.TestConnectionAsync(request.ConnectionString).ConfigureAwait(false); return Results.Ok(new DseTestConnectionResponse { Success = ok, ConnectorName = connector.Name }); } catch (Exception exception) { return Problem("Connection test failed", exception); } });
app.MapPost("/api/v1/connectors/tables", async (DseConnectorRequest request, DseConnectorHost host) => { var connector = host.Resolve(request.Type, request.ConnectionString); if (connector is null) return Results.NotFound(new { error = $"No DSE connector is available for {request.Type}." }); try { var tables = await connector.ListTablesAsync(request.ConnectionString).ConfigureAwait(false); return Results.Ok(new DseTablesResponse { ConnectorName = connector.Name, Tables = tables.ToList() }); } catch (Exception exception) { return Problem("Table discovery failed", exception); } });
app.MapPost("/api/v1/connectors/columns", async (DseColumnsRequest request, DseConnectorHost host) => { var connector = host.Resolve(request.Type, request.ConnectionString); if (connector is null) return Results.NotFound(new { error = $"No DSE connector is available for {request.Type}." }); try { var columns = await connector.ListColumnsAsync(request.ConnectionString, request.Table).ConfigureAwait(false); return Results.Ok(new DseColumnsResponse { ConnectorName = connector.Name, Columns = columns.ToList() }); } catch (Exception exception) { return Problem("Column discovery failed", exception); } });
// Sample query generation runs synchronously and is given only the table name, not the connection
// string.
app.MapPost("/api/v1/connectors/sample-query", (DseSampleQueryRequest request, DseConnectorHost host) => { var connector = host.Resolve(request.Type, request.ConnectionString); if (connector is null) return Results.NotFound(new { error = $"No DSE connector is available for {request.Type}." }); try { return Results.Ok(new DseSampleQueryResponse { ConnectorName = connector.Name, Sql = connector.GetSampleQuery(request.Table) }); } catch (Exception exception) { return Problem("Sample query generation failed", exception); } });
// Empty SQL is rejected with 400 only after the connector lookup, so an unknown type answers 404
// first. DSE_MAX_RESULT_ROWS wins over DseServer:MaxResultRows. A parsed value is clamped to 1
// through 100,000, so 250000 becomes 100000 and 0 becomes 1. A missing or unparsable value gives
// 5000. The limit is read only after the query has run and is passed to the encoder.
app.MapPost("/api/v1/connectors/query", async (DseQueryRequest request, DseConnectorHost host, IConfiguration config) => { var connector = host.Resolve(request.Type, request.ConnectionString); if (connector is null) return Results.NotFound(new { error = $"No DSE connector is available for {request.Type}." }); if (string.IsNullOrWhiteSpace(request.Sql)) return Results.BadRequest(new { error = "Query text is required." }); try { var table = await connector.QueryAsync(request.ConnectionString, request.Sql).ConfigureAwait(false); var maxRows = int.TryParse(config["DSE_MAX_RESULT_ROWS"] ?? config["DseServer:MaxResultRows"], out var configured) ? Math.Clamp(configured, 1, 100_000) : 5000; return Results.Ok(DseQueryWireCodec.Encode(table, connector.Name, maxRows)); } catch (Exception exception) { return Problem("Query execution failed", exception); } });
app.Run();

// Connector failures become 502 Bad Gateway, and the exception message passes through
// SanitizeError before it reaches the client.
static IResult Problem(string title, Exception exception) => Results.Problem(detail: DseServerSecurity.SanitizeError(exception.Message), statusCode: StatusCodes.Status502BadGateway, title: title);
