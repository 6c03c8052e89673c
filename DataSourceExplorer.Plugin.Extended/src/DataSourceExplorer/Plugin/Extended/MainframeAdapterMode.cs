/*
 * Defines three named modes, Unknown, Odbc and Rest, for a mainframe adapter value.
 */
using System.Data.Odbc;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

internal enum MainframeAdapterMode
{
    /// <summary>
    /// Unknown has value zero, so it is the default for an unassigned field.
    /// </summary>
    Unknown,
    Odbc,
    Rest
}
