/*
 * Holds a connection string per async flow and gives MimerexContext a provider that reads it
 * through GetConnectionString.
 */
using Mimerex.Context;
using Microsoft.Extensions.Configuration;
using System.Threading;

namespace Mimerex.Service.Infrastructure;

public static class DatabaseConfig
{
    private static readonly AsyncLocal<string> CurrentConnectionString = new();

    public static void SetConnectionString(string connectionString) =>
        CurrentConnectionString.Value = connectionString;

    /// <summary>
    /// Returns an empty string when no string was set in this flow.
    /// </summary>
    public static string GetConnectionString() =>
        CurrentConnectionString.Value ?? string.Empty;

    public static void Init()
    {
        // Passes the method itself rather than its current value, so the string is read when the
        // provider calls it.
        MimerexContext.DbContextProvider = new Mimerex.Context.Provider.AsyncDbContextProvider(GetConnectionString);
    }
}
