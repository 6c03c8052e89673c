/*
 * Appends one JSON object per line to an audit file and creates the file's folder when the
 * instance is built. The path is resolved once in the constructor, and every Write appends to that
 * same file. Appends are serialized under a lock, and failures are logged rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DataSourceExplorer.Server.Services;

/// <summary>JSON-lines audit log. The file path is taken from DSE_AUDIT_LOG_FILE or DseServer:AuditLogFile.</summary>
public sealed class DseAuditLog
{
    private readonly string _path;
    private readonly ILogger<DseAuditLog> _logger;
    /// <summary>
    /// Only one Write per instance appends at a time, so concurrent calls do not interleave their
    /// lines.
    /// </summary>
    private readonly object _sync = new();

    public DseAuditLog(IConfiguration configuration, ILogger<DseAuditLog> logger)
    {
        _logger = logger;
        // The first non-null value wins: the flat variable name, then the config section key, then
        // the fixed default.
        _path = configuration["DSE_AUDIT_LOG_FILE"]
            ?? configuration["DseServer:AuditLogFile"]
            ?? "/var/log/dse/dse-server.log";
        try
        {
            var directory = Path.GetDirectoryName(_path);
            // A bare file name yields no directory, so nothing is created and the file lands in
            // the working directory.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
        catch (Exception ex)
        {
            // A failure here only warns, since Write catches its own append errors later.
            _logger.LogWarning("DSE audit log directory could not be initialized: {ErrorType}", ex.GetType().Name);
        }
    }

    public void Write(string operation, int statusCode, long elapsedMilliseconds, string? connector = null, string? remoteAddress = null)
    {
        // Null connector and address become empty strings, so every line carries the same six
        // fields.
        var evt = new { timestamp = DateTimeOffset.UtcNow, operation, statusCode, elapsedMilliseconds, connector = connector ?? string.Empty, remoteAddress = remoteAddress ?? string.Empty };
        try
        {
            var line = JsonSerializer.Serialize(evt) + Environment.NewLine;
            lock (_sync) File.AppendAllText(_path, line);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the caller never sees the failure.
            _logger.LogDebug("DSE audit log write failed: {ErrorType}", ex.GetType().Name);
        }
    }
}
