/*
 * Runs the database version check on a scoped legacy connection and reports the database locale
 * id.
 */
using Mimerex.API.Common;
using Mimerex.Context;
using Mimerex.Context.DB;
using Microsoft.Extensions.Logging;

namespace Mimerex.Service.Services.Implementation;

public class DbService : ServiceBase, IDbService
{
    public DbService(ILogger<DbService> logger) : base(logger) { }

    public void CheckVersion()
    {
        logger.LogInformation("Checking database version.");
        using IConnectionScope scope = MimerexContext.GetConnectionScope();
        // The scope is disposed when CheckVersion returns, so the check runs entirely on the
        // scope's legacy connection and transaction.
        Global.Db.CheckDbVersion(scope.LegacyConnection, scope.LegacyTransaction);
    }

    public int GetDbLocaleId()
    {
        return Locale.GetDatabaseLocaleId();
    }
}
