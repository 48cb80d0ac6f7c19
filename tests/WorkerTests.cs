/*
 * Runs TestWorker against a live PostgreSQL server. Covers opening and freeing connections,
 * retries and warnings after a wrong password or a killed pooled session, and the availability
 * check. Also covers table listing, command binding, date formatting, refused compaction and
 * database creation. Each test counts the warnings in its own TestLog.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

using Dapper;
using Npgsql;
using Xunit;

namespace GallaTor.Data.PostgreSql.Tests {
    public class WorkerTests {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with an empty
        /// warning list.
        /// </summary>
        private readonly TestLog log = new TestLog();

        /// <summary>
        /// Each call builds a new worker, so a passed availability check is not carried over from
        /// another worker.
        /// </summary>
        private TestWorker Worker(PostgreSqlDBSettings settings) => new TestWorker(new PostgreSqlConnectionString(settings), log);

        [Fact]
        public async Task Connections_OpenValidatedAndFree() {
            TestWorker worker = Worker(TestWorker.Settings());

            IDbConnection dbCnx = worker.Open();
            Assert.Equal(ConnectionState.Open, dbCnx.State);
            worker.Free(dbCnx);
            Assert.Equal(ConnectionState.Closed, dbCnx.State);
            worker.Free(await worker.OpenAsync());
            // A null connection is ignored, and a clean open and free logs no warning.
            worker.Free(null);
            Assert.Empty(log.Warnings);
        }

        [Fact]
        public void WrongPassword_FailsEveryAttempt_ClearsThePoolAndLogs() {
            PostgreSqlDBSettings settings = TestWorker.Settings();
            settings.Password = "wrong";
            TestWorker worker = Worker(settings);

            // Every attempt fails to open with the same error, and the last attempt's
            // PostgresException is the one thrown.
            PostgresException ex = Assert.Throws<PostgresException>(() => worker.Open());

            // 28P01 is PostgreSQL's SQLSTATE for a failed password check.
            Assert.Equal("28P01", ex.SqlState);
            // One warning per attempt, three in all to match MaxOpenAttempts; the last names
            // attempt 3 of 3.
            Assert.Equal(3, log.Warnings.Count);
            // Each \\\" in the string stands for a backslash followed by a double quote in the
            // logged text.
            Assert.Equal($"Le pool de connexion SQL a été vidé suite à une erreur SQL {ex.HResult} sur la base de données \\\"postgres\\\" à l'essai #3/3.", log.Warnings[2]);
        }

        [Fact]
        public async Task KilledPooledConnection_FailsValidation_ThenTheNextOneWorks() {
            TestWorker worker = Worker(TestWorker.Settings());
            IDbConnection dbCnx = await worker.OpenAsync();
            // The backend process id identifies the server session behind the connection, so a
            // different id later proves a new session.
            int iPid = await dbCnx.ExecuteScalarAsync<int>("SELECT pg_backend_pid();");
            worker.Free(dbCnx);
            // Pooling=false makes the admin connection open its own session instead of taking the
            // pooled one it is about to terminate.
            using(NpgsqlConnection admin = new NpgsqlConnection(new PostgreSqlConnectionString(TestWorker.Settings()).GetConnectionString() + ";Pooling=false")) {
                await admin.ExecuteAsync("SELECT pg_terminate_backend(@iPid);", new { iPid });
            }

            // The pool is expected to hand back the killed session, which opens but fails SELECT
            // 1; one validation warning is logged and the next attempt gets a live session.
            dbCnx = await worker.OpenAsync();

            Assert.NotEqual(iPid, await dbCnx.ExecuteScalarAsync<int>("SELECT pg_backend_pid();"));
            worker.Free(dbCnx);
            string sWarning = Assert.Single(log.Warnings);
            Assert.StartsWith("Le pool de connexion SQL a été vidé suite à une erreur SQL", sWarning);
            // The validation warning ends with the database name and no attempt count, unlike the
            // open-failure warning.
            Assert.EndsWith("sur la base de données \\\"postgres\\\".", sWarning);
        }

        [Fact]
        public void ServerNotAnswering_FailsTheAvailabilityCheck() {
            PostgreSqlDBSettings settings = TestWorker.Settings();
            // Nothing is expected to listen on port 1, so opening fails with the message
            // CheckDBAvailabilityAsync builds.
            settings.Port = 1;

            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => Worker(settings).Open());

            Assert.Contains("ne répond pas", ex.Message);
        }

        [Fact]
        public async Task GetTableNamesAsync_ListsAllTablesOrThoseOfOneSchema() {
            TestWorker worker = Worker(TestWorker.Settings());

            // Without a schema, tables of every schema are listed, so pg_catalog and
            // information_schema tables both appear; with a schema, only its own tables do.
            Assert.Contains("pg_class", await worker.GetTableNamesAsync());
            Assert.Contains("sql_features", await worker.GetTableNamesAsync());
            Assert.Contains("sql_features", await worker.GetTableNamesAsync("information_schema"));
            Assert.DoesNotContain("pg_class", await worker.GetTableNamesAsync("information_schema"));
        }

        [Fact]
        public void CreateDbCommand_BindsAnonymousObject_NullAsDBNull() {
            TestWorker worker = Worker(TestWorker.Settings());
            IDbConnection dbCnx = worker.Open();
            try {
                using DbCommand cmd = worker.Command(dbCnx, new CommandDefinition("SELECT @a + 1 = 42 AND @b::text IS NULL;", new { a = 41, b = (string)null }));

                // The command is expected to get a 60-second timeout and text type; the null b
                // goes to the server as NULL, so the whole predicate is true.
                Assert.Equal(60, cmd.CommandTimeout);
                Assert.Equal(CommandType.Text, cmd.CommandType);
                Assert.True((bool)cmd.ExecuteScalar());
            }
            finally {
                worker.Free(dbCnx);
            }
        }

        [Fact]
        public void CreateDbCommand_RefusesDynamicParameters() {
            TestWorker worker = Worker(TestWorker.Settings());
            using NpgsqlConnection dbCnx = new NpgsqlConnection();

            // DynamicParameters is refused with NotSupportedException, even though the connection
            // was never opened.
            NotSupportedException ex = Assert.Throws<NotSupportedException>(() => worker.Command(dbCnx, new CommandDefinition("SELECT 1;", new DynamicParameters())));

            Assert.Equal("La création d'une commande PostgreSQL avec un object Dapper.DynamicParameters en paramètre n'est pas prise en charge.", ex.Message);
        }

        [Fact]
        public void FormatSqlDate_GivesTextThatPostgreSqlReadsBack() {
            TestWorker worker = Worker(TestWorker.Settings());
            DateTime dt = new DateTime(2024, 3, 5, 14, 7, 9);

            Assert.Equal("yyyy-MM-dd HH:mm:ss", worker.DBDateFormat);
            Assert.Equal("2024-03-05 14:07:09", worker.FormatSqlDate(2024, 3, 5, 14, 7, 9));
            Assert.Equal("2024-03-05 00:00:00", worker.FormatSqlDate(2024, 3, 5));
            IDbConnection dbCnx = worker.Open();
            try {
                // Reading the formatted text back as a timestamp must give the same DateTime,
                // which shows the format and PostgreSQL's parser agree.
                Assert.Equal(dt, dbCnx.ExecuteScalar<DateTime>($"SELECT '{worker.FormatSqlDate(dt)}'::timestamp;"));
            }
            finally {
                worker.Free(dbCnx);
            }
        }

        [Fact]
        public async Task CompactDatabase_IsNotSupported() {
            TestWorker worker = Worker(TestWorker.Settings());

            // Both calls are expected to throw NotImplementedException for the default mode, a
            // zero timeout and no progress callback.
            Assert.Equal("La compaction d'une base PostgreSQL n'est pas supportée par cette librairie.", Assert.Throws<NotImplementedException>(() => worker.CompactDatabase(default, 0, null)).Message);
            Assert.Equal("La compaction asynchrone d'une base PostgreSQL n'est pas supportée par cette librairie.", (await Assert.ThrowsAsync<NotImplementedException>(() => worker.CompactDatabaseAsync(default, 0, null))).Message);
        }

        [Fact]
        public async Task CreateDatabaseAsync_CreatesTheWorkersDatabaseOnce() {
            // A new GUID in N format gives a name with no hyphens, unique per run, usable unquoted
            // as both role and database name.
            string sName = $"gallator_{Guid.NewGuid():N}";
            using NpgsqlConnection admin = new NpgsqlConnection(new PostgreSqlConnectionString(TestWorker.Settings()).GetConnectionString());
            // The role can create databases, so CreateDatabaseAsync runs as the worker's own user
            // rather than as the admin.
            await admin.ExecuteAsync($"CREATE ROLE {sName} LOGIN CREATEDB PASSWORD 'pa;ss';");
            PostgreSqlDBSettings settings = TestWorker.Settings(sName);
            settings.User = sName;
            settings.Password = "pa;ss";
            TestWorker worker = Worker(settings);

            await worker.CreateDatabaseAsync();

            Assert.Empty(await worker.GetTableNamesAsync("public"));
            // 42P04 is PostgreSQL's SQLSTATE for a database that already exists, so a second
            // creation is refused.
            Assert.Equal("42P04", (await Assert.ThrowsAsync<PostgresException>(() => worker.CreateDatabaseAsync())).SqlState);
            // FORCE ends any session still connected to the database, so the drop does not wait on
            // them.
            await admin.ExecuteAsync($"DROP DATABASE {sName} WITH (FORCE); DROP ROLE {sName};");
        }
    }
}
