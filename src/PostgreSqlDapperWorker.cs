/*
 * Supplies the PostgreSQL side of a Dapper-based worker: it creates Npgsql connections and
 * commands, lists tables, creates the configured database and clears the Npgsql pool on connection
 * failures. Its overrides are hooks of DapperDBWorker. Connections come from GetDbConnectionAsync
 * or CreateDbConnectionAsync and are handed to FreeDbConnection in a finally block. The date
 * formatting members pass through to base helpers, and database compaction is refused with
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using GallaTor.Data.Common;
using GallaTor.Data.Configuration;
using GallaTor.Extensions;
using GallaTor.Monitoring;

using Dapper;
using Npgsql;

namespace GallaTor.Data.PostgreSql {
    public abstract class PostgreSqlDapperWorker : DapperDBWorker, IDbDateFormatting {
        /// <summary>
        /// Commands time out after 60 seconds unless they give their own timeout.
        /// </summary>
        protected PostgreSqlDapperWorker(PostgreSqlConnectionString cnx, IServiceProvider serviceProvider, string schema) : base(DatabaseType.PostgreSql, cnx, serviceProvider, 60, schema) { }


        #region "IDbDateFormatting Implementation"

        public string DBDateFormat {
            get { return InternalDbDateFormat; }
        }

        public string FormatSqlDate(int year, int month, int day, int hour, int minute, int second) {
            return InternalFormatSqlDate(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// The date-only overload is the six-part one with the time at 00:00:00.
        /// </summary>
        public string FormatSqlDate(int year, int month, int day) {
            return InternalFormatSqlDate(year, month, day, 0, 0, 0);
        }

        public string FormatSqlDate(DateTime dt) {
            return InternalFormatSqlDate(dt);
        }

        #endregion

        /// <summary>
        /// Creates the database named by the connection string, connected to the postgres
        /// maintenance database; a database that already exists gives PostgreSQL's own error.
        /// </summary>
        public async Task CreateDatabaseAsync(CancellationToken cancellationToken = default) {
            PostgreSqlConnectionString cnx = (PostgreSqlConnectionString)ConnectionString;
            IDbConnection dbCnx = null;
            try {
                // CreateDbConnectionAsync returns the connection unopened. Dapper opens it for the
                // command and closes it afterwards.
                dbCnx = await CreateDbConnectionAsync(PostgreSqlConnectionString.BuildConnectionString(cnx.DBServerName, cnx.DBServerPort, cnx.DBUser, cnx.DBPassword, cnx.SslMode, "postgres"), cancellationToken);
                // A name cannot be a parameter: it is quoted as an identifier instead.
                await SqlMapper.ExecuteAsync(dbCnx, new CommandDefinition($"CREATE DATABASE \"{DatabaseName.Replace("\"", "\"\"")}\";", cancellationToken: cancellationToken));
            }
            finally {
                FreeDbConnection(dbCnx);
            }
        }

        public async Task<IEnumerable<string>> GetTableNamesAsync(CancellationToken cancellationToken = default) {
            IDbConnection dbCnx = null;
            try {
                dbCnx = await GetDbConnectionAsync(cancellationToken);
                // Without a schema filter, INFORMATION_SCHEMA.TABLES also lists views and the
                // tables of pg_catalog and information_schema. PostgreSQL folds the unquoted
                // column name to lowercase, which is why each row is read as table_name.
                IEnumerable<dynamic> vTables = await SqlMapper.QueryAsync(dbCnx, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES;");
                List<string> sTblNames = new List<string>();
                foreach(dynamic vTable in vTables) {
                    sTblNames.Add(vTable.table_name);
                }
                return sTblNames;
            }
            finally {
                FreeDbConnection(dbCnx);
            }
        }

        public async Task<IEnumerable<string>> GetTableNamesAsync(string schema, CancellationToken cancellationToken = default) {
            IDbConnection dbCnx = null;
            try {
                dbCnx = await GetDbConnectionAsync(cancellationToken);
                // Dapper binds the schema as the @schema parameter rather than pasting it into the
                // SQL, and a schema with no tables gives an empty list.
                IEnumerable<dynamic> vTables = await SqlMapper.QueryAsync(dbCnx, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@schema;", new { schema });
                List<string> sTblNames = new List<string>();
                foreach(dynamic vTable in vTables) {
                    sTblNames.Add(vTable.table_name);
                }
                return sTblNames;
            }
            finally {
                FreeDbConnection(dbCnx);
            }
        }

        /// <summary>
        /// CheckDBAvailability runs before any connection object exists, and the NpgsqlConnection
        /// is returned unopened.
        /// </summary>
        protected override IDbConnection CreateDbConnection(string cnxString) {
            CheckDBAvailability();
            return new NpgsqlConnection(cnxString);
        }
        protected override async Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken = default) {
            await CheckDBAvailabilityAsync(cancellationToken);
            return new NpgsqlConnection(cnxString);
        }

        [System.CLSCompliant(false)]
        protected override DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command) {
            // The casts require an Npgsql connection and, when one is present, an Npgsql
            // transaction. A null transaction casts to null and the command runs without one.
            NpgsqlConnection cnx = (NpgsqlConnection)dbCnx;
            NpgsqlTransaction trans = (NpgsqlTransaction)command.Transaction;
            NpgsqlCommand cmd = new NpgsqlCommand(command.CommandText, cnx, trans);
            // A command without its own timeout or type uses DefaultTimeOut and plain text.
            cmd.CommandTimeout = command.CommandTimeout ?? DefaultTimeOut;
            cmd.CommandType = command.CommandType ?? CommandType.Text;
            if(command.Parameters is not null) {
                Type oParamType = command.Parameters.GetType();
                // DynamicParameters and any subclass are refused with NotSupportedException,
                // because only values held in public properties are turned into parameters.
                if(typeof(DynamicParameters).IsAssignableFrom(oParamType)) {
                    throw new NotSupportedException(CB_Data_PostreSql.PostgreSqlDapperWorker_CreateDbCommand_NotSupportedException);
                } else {
                    // Each public property becomes a parameter named @ plus the property name, and
                    // null becomes DBNull.Value. new { id = 3, name = (string)null } yields @id =
                    // 3 and @name = DBNull.
                    PropertyInfo[] oProps = oParamType.GetProperties();
                    foreach(PropertyInfo prop in oProps) {
                        object propValue = prop.GetValue(command.Parameters);
                        cmd.Parameters.Add(new NpgsqlParameter($"@{prop.Name}", propValue ?? DBNull.Value));
                    }
                }
            }
            return cmd;
        }

        /// <summary>
        /// After a failed validation the pool is cleared whatever the exception was, so idle pooled
        /// connections are dropped and later opens start new physical connections. The base
        /// connection state is then reset, and a warning logs the exception's HResult and the
        /// database name.
        /// </summary>
        protected override void OnConnectionValidationFailed(IDbConnection dbCnx, Exception exception) {
            if(dbCnx is NpgsqlConnection cnx) {
                NpgsqlConnection.ClearPool(cnx);
                ResetConnectionState();
                LogWarning(CB_Data_PostreSql.PostgreSqlDapperWorker_SqlPoolCleared_Warning.ToFormat(exception.HResult, DatabaseName));
            }
        }

        /// <summary>
        /// Does the same work synchronously and returns a completed task, and the cancellation
        /// token is not used.
        /// </summary>
        protected override Task OnConnectionValidationFailedAsync(IDbConnection dbCnx, Exception exception, CancellationToken cancellationToken) {
            if(dbCnx is NpgsqlConnection cnx) {
                NpgsqlConnection.ClearPool(cnx);
                ResetConnectionState();
                LogWarning(CB_Data_PostreSql.PostgreSqlDapperWorker_SqlPoolCleared_Warning.ToFormat(exception.HResult, DatabaseName));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike validation failures, an open failure clears the pool only when ShouldClearPool
        /// accepts the exception. The warning also gives the attempt number and the maximum, such
        /// as 2 of 3.
        /// </summary>
        protected override void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts) {
            if(dbCnx is NpgsqlConnection cnx && ShouldClearPool(exception)) {
                NpgsqlConnection.ClearPool(cnx);
                ResetConnectionState();
                LogWarning(CB_Data_PostreSql.PostgreSqlDapperWorker_SqlPoolClearedWithAttempts_Warning.ToFormat(exception.HResult, DatabaseName, attempt, maxAttempts));
            }
        }

        protected override Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken) {
            if(dbCnx is NpgsqlConnection cnx && ShouldClearPool(exception)) {
                NpgsqlConnection.ClearPool(cnx);
                ResetConnectionState();
                LogWarning(CB_Data_PostreSql.PostgreSqlDapperWorker_SqlPoolClearedWithAttempts_Warning.ToFormat(exception.HResult, DatabaseName, attempt, maxAttempts));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Four-digit year and a 24-hour clock to the second, with no fraction or time zone.
        /// </summary>
        protected override string GiveDbDateFormat() {
            return "yyyy-MM-dd HH:mm:ss";
        }

        protected override bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress) {
            throw new NotImplementedException(CB_Data_PostreSql.PostgreSqlDapperWorker_InternalCompactDatabase_NotImplementedException);
        }

        /// <summary>
        /// Because the method is async, the exception is stored in the returned task and raised
        /// when it is awaited, not when the method is called.
        /// </summary>
        protected override async Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default) {
            throw new NotImplementedException(CB_Data_PostreSql.PostgreSqlDapperWorker_InternalCompactDatabaseAsync_NotImplementedException);
        }

        /// <summary>
        /// Npgsql errors, including PostgresException from the server, and timeouts clear the pool.
        /// Cancellation, which covers TaskCanceledException, and every other exception leave the
        /// pool alone.
        /// </summary>
        private static bool ShouldClearPool(Exception exception) {
            return exception switch {
                NpgsqlException => true,
                TimeoutException => true,
                OperationCanceledException => false,
                _ => false
            };
        }
    }
}
