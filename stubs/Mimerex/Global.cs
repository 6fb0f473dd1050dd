// Stand-in for the Mimerex library (outside code): calls made on a connection the caller holds.
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.Global
{
    public static class Person
    {
        public static tPerson GetSystem(SqlConnection connection, SqlTransaction transaction) =>
            GetByLogin(connection, transaction, "SYSTEM");

        internal static tPerson GetByLogin(SqlConnection connection, SqlTransaction transaction, string login) =>
            connection.QuerySingle<tPerson>("SELECT * FROM tPerson WHERE sPersonLogin = @login", new { login }, transaction);
    }

    public static class Db
    {
        /// <summary>
        /// The database version this library works with.
        /// </summary>
        internal const int Version = 1;

        public static void CheckDbVersion(SqlConnection connection, SqlTransaction transaction)
        {
            var version = connection.ExecuteScalar<string>(
                "SELECT sDbPropertyValue FROM tDbProperty WHERE sDbPropertyName = @name", new { name = "DbVersion" }, transaction);
            if (version != Version.ToString())
                throw new InvalidOperationException($"Database version {version ?? "(none)"} differs from the expected version {Version}.");
        }
    }

    public static class ModuleInfo
    {
        public enum ModuleId { ServiceDesk, ServiceDeskLight, AssetManagement }
    }
}

namespace Mimerex.Global.Connection
{
    public class Tenant
    {
        public string Organization { get; set; }
        public string ConnectionString { get; set; }
    }
}

namespace Mimerex.ActivationKey.Modules
{
    public class LicenseModule
    {
    }
}
