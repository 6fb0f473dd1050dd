// Stand-in for the Mimerex library (outside code): connection scopes over Microsoft.Data.SqlClient.
using Microsoft.Data.SqlClient;
using Mimerex.Context.DB;

namespace Mimerex.Context
{
    public interface IDbContextProvider
    {
        IConnectionScope GetConnectionScope();

        void StartNewContextAfterFork();
    }

    public static class MimerexContext
    {
        public static IDbContextProvider DbContextProvider { get; set; }

        public static IConnectionScope GetConnectionScope() => DbContextProvider.GetConnectionScope();
    }
}

namespace Mimerex.Context.DB
{
    public interface IConnectionScope : IDisposable
    {
        SqlConnection Connection { get; }
        SqlTransaction Transaction { get; }
        SqlConnection LegacyConnection { get; }
        SqlTransaction LegacyTransaction { get; }
    }
}

namespace Mimerex.Context.Provider
{
    /// <summary>
    /// Opens one connection per async flow with the connection string the getter gives there;
    /// nested scopes in the flow share it and the outermost one closes it.
    /// </summary>
    public class AsyncDbContextProvider : IDbContextProvider
    {
        private readonly Func<string> connectionString;
        private readonly AsyncLocal<ConnectionScope> current = new();

        public AsyncDbContextProvider(Func<string> connectionString) => this.connectionString = connectionString;

        public IConnectionScope GetConnectionScope()
        {
            var scope = this.current.Value;
            if (scope is { Depth: > 0 })
            {
                scope.Depth++;
                return scope;
            }
            scope = new ConnectionScope(new SqlConnection(this.connectionString()));
            scope.Connection.Open();
            return this.current.Value = scope;
        }

        /// <summary>
        /// The calling flow stops sharing the connection of the flow it was forked from.
        /// </summary>
        public void StartNewContextAfterFork() => this.current.Value = null;

        private class ConnectionScope : IConnectionScope
        {
            public int Depth = 1;

            public ConnectionScope(SqlConnection connection) => this.Connection = connection;

            public SqlConnection Connection { get; }
            public SqlTransaction Transaction => null;
            public SqlConnection LegacyConnection => this.Connection;
            public SqlTransaction LegacyTransaction => null;

            public void Dispose()
            {
                if (--this.Depth == 0)
                    this.Connection.Dispose();
            }
        }
    }
}
