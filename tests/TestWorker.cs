/*
 * Opens the worker's protected connection and command members to the tests. Builds settings for
 * the test server from the PGHOST, PGPORT, PGUSER and PGPASSWORD environment variables, with local
 * defaults. The assembly attribute turns off parallel test runs for the whole test assembly.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

using Dapper;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GallaTor.Data.PostgreSql.Tests {
    /// <summary>
    /// The caller's part: a worker on the test server, its protected members opened to the tests.
    /// </summary>
    internal sealed class TestWorker : PostgreSqlDapperWorker {
        public TestWorker(PostgreSqlConnectionString cnx, IServiceProvider serviceProvider) : base(cnx, serviceProvider, "public") { }

        /// <summary>
        /// A missing variable falls back to its default, and a PGPORT that is not a number makes
        /// int.Parse throw; sDatabase is postgres unless a test passes its own.
        /// </summary>
        public static PostgreSqlDBSettings Settings(string sDatabase = "postgres") {
            return new PostgreSqlDBSettings {
                Server = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1",
                Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"),
                User = Environment.GetEnvironmentVariable("PGUSER") ?? "postgres",
                Password = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "gallator",
                Database = sDatabase
            };
        }

        public IDbConnection Open() => GetDbConnection();

        public Task<IDbConnection> OpenAsync() => GetDbConnectionAsync();

        public void Free(IDbConnection dbCnx) => FreeDbConnection(dbCnx);

        public DbCommand Command(IDbConnection dbCnx, CommandDefinition command) => CreateDbCommand(dbCnx, command);
    }
}
