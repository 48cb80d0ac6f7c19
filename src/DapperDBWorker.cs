/*
 * Gives provider workers one way to get a working connection. The derived class creates it; the
 * base opens it and runs SELECT 1. On failure it calls the derived class's open or validation
 * handler, frees the connection and retries, with at most three attempts in all. A separate TCP
 * check, remembered in bDBAvailable until ResetConnectionState, tells whether the server answers
 * at all. Dates use the derived class's format with invariant culture, and compaction goes
 * straight to the derived class.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Dapper;
using GallaTor.Data.Configuration;
using GallaTor.Monitoring;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.Common {
    /// <summary>
    /// Base of the Dapper workers: opens, validates and frees connections for its provider, with a
    /// fixed number of attempts, and formats dates for SQL.
    /// </summary>
    public abstract class DapperDBWorker {
        /// <summary>
        /// Counts every attempt, whether it failed to open or failed the SELECT 1 check; the third
        /// failure is rethrown to the caller.
        /// </summary>
        private const int MaxOpenAttempts = 3;
        /// <summary>
        /// Seconds allowed for the TCP connect in CheckDBAvailabilityAsync before the server counts
        /// as not answering.
        /// </summary>
        private const int AvailabilityTimeOut = 5;

        private readonly ILogger logger;
        // Set once the server has answered; a failed check is not kept, so the next open checks again.
        private bool bDBAvailable;

        protected DapperDBWorker(DatabaseType databaseType, DbConnectionString cnx, IServiceProvider serviceProvider, int defaultTimeOut, string schema) {
            ArgumentNullException.ThrowIfNull(cnx, nameof(cnx));
            ConnectionString = cnx;
            DefaultTimeOut = defaultTimeOut;
            Schema = schema;
            // A null provider, or one without an ILoggerFactory, leaves logger null, and
            // LogWarning then writes nothing.
            ILoggerFactory loggerFactory = serviceProvider?.GetService(typeof(ILoggerFactory)) as ILoggerFactory;
            // The category is the runtime type's full name, so a derived worker logs under its own
            // name.
            logger = loggerFactory?.CreateLogger(GetType().FullName);
        }

        public string DatabaseName {
            get { return ConnectionString.DatabaseName; }
        }

        public string Schema { get; }

        /// <summary>
        /// Command timeout in seconds.
        /// </summary>
        public int DefaultTimeOut { get; }

        protected DbConnectionString ConnectionString { get; }

        protected string InternalDbDateFormat {
            get { return GiveDbDateFormat(); }
        }

        public bool CompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress) {
            return InternalCompactDatabase(shrinkMode, shrinkTimeOut, progress);
        }

        public Task<bool> CompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default) {
            return InternalCompactDatabaseAsync(shrinkMode, shrinkTimeOut, progress, cancellationToken);
        }

        /// <summary>
        /// Opens and validates a connection; each failed attempt goes to the provider's handlers
        /// and the last failure, or a cancellation, reaches the caller.
        /// </summary>
        protected IDbConnection GetDbConnection() {
            // The loop header has no bound: the catch either rethrows or falls through to the next
            // attempt, so the loop ends only by return or throw.
            for(int attempt = 1; ; attempt++) {
                IDbConnection dbCnx = null;
                // Tells the catch whether the failure came from opening or from the SELECT 1
                // check, which picks the handler to call.
                bool bOpened = false;
                try {
                    dbCnx = CreateDbConnection(ConnectionString.GetConnectionString());
                    dbCnx.Open();
                    bOpened = true;
                    // Proves the connection works, not just that Open returned; a pooled
                    // connection whose server session has ended can open and still fail here.
                    SqlMapper.ExecuteScalar(dbCnx, "SELECT 1;");
                    return dbCnx;
                }
                catch(Exception ex) {
                    if(bOpened) {
                        OnConnectionValidationFailed(dbCnx, ex);
                    } else {
                        OnConnectionOpenFailed(dbCnx, ex, attempt, MaxOpenAttempts);
                    }
                    // Freed before any rethrow, so a failed attempt does not keep its connection;
                    // dbCnx is still null if creation itself threw.
                    FreeDbConnection(dbCnx);
                    // Example: failures on attempts 1 and 2 go round again, and the failure on
                    // attempt 3 is rethrown with its original stack; a cancellation is rethrown on
                    // the attempt where it happens.
                    if(attempt >= MaxOpenAttempts || ex is OperationCanceledException) {
                        throw;
                    }
                }
            }
        }

        protected async Task<IDbConnection> GetDbConnectionAsync(CancellationToken cancellationToken = default) {
            for(int attempt = 1; ; attempt++) {
                IDbConnection dbCnx = null;
                bool bOpened = false;
                try {
                    dbCnx = await CreateDbConnectionAsync(ConnectionString.GetConnectionString(), cancellationToken);
                    // The cast needs the derived class to return a DbConnection, since
                    // IDbConnection has no OpenAsync.
                    await ((DbConnection)dbCnx).OpenAsync(cancellationToken);
                    bOpened = true;
                    await SqlMapper.ExecuteScalarAsync(dbCnx, new CommandDefinition("SELECT 1;", cancellationToken: cancellationToken));
                    return dbCnx;
                }
                catch(Exception ex) {
                    if(bOpened) {
                        await OnConnectionValidationFailedAsync(dbCnx, ex, cancellationToken);
                    } else {
                        await OnConnectionOpenFailedAsync(dbCnx, ex, attempt, MaxOpenAttempts, cancellationToken);
                    }
                    FreeDbConnection(dbCnx);
                    if(attempt >= MaxOpenAttempts || ex is OperationCanceledException) {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Close comes before Dispose; a null connection, as left by a failed creation, is skipped.
        /// </summary>
        protected void FreeDbConnection(IDbConnection dbCnx) {
            if(dbCnx is not null) {
                dbCnx.Close();
                dbCnx.Dispose();
            }
        }

        /// <summary>
        /// Checks that the server named by the connection string accepts a TCP connection; once it
        /// has, the worker skips the check until ResetConnectionState.
        /// </summary>
        protected void CheckDBAvailability() {
            // Blocks the calling thread on the async check with no cancellation token, so only the
            // five-second timeout bounds the wait.
            CheckDBAvailabilityAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        protected async Task CheckDBAvailabilityAsync(CancellationToken cancellationToken = default) {
            // Once one connect has succeeded, later calls return at once without touching the
            // network.
            if(bDBAvailable) {
                return;
            }
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source is cancelled by either the caller's token or the timeout, so the
            // connect stops at whichever comes first.
            cts.CancelAfter(TimeSpan.FromSeconds(AvailabilityTimeOut));
            using TcpClient tcpClient = new TcpClient();
            try {
                await tcpClient.ConnectAsync(ConnectionString.DBServerName, ConnectionString.DBServerPort, cts.Token).ConfigureAwait(false);
                bDBAvailable = true;
            }
            catch(Exception ex) when(ex is SocketException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)) {
                // A socket error or the timeout becomes an InvalidOperationException naming the
                // server and port. A cancellation through the caller's own token passes the filter
                // and reaches the caller unchanged. In both cases bDBAvailable stays false, so the
                // next call checks again.
                throw new InvalidOperationException($"Le serveur de base de données {ConnectionString.DBServerName}:{ConnectionString.DBServerPort} ne répond pas.", ex);
            }
        }

        protected void ResetConnectionState() {
            bDBAvailable = false;
        }

        protected void LogWarning(string message) {
            logger?.LogWarning(message);
        }

        protected string InternalFormatSqlDate(int year, int month, int day, int hour, int minute, int second) {
            // The DateTime constructor throws ArgumentOutOfRangeException for an impossible value,
            // such as month 13, before any formatting.
            return InternalFormatSqlDate(new DateTime(year, month, day, hour, minute, second));
        }

        protected string InternalFormatSqlDate(DateTime dt) {
            // Invariant culture keeps separators and digits the same whatever the thread's
            // culture; with yyyy-MM-dd HH:mm:ss every part is zero-padded, as in 09:30:00.
            return dt.ToString(InternalDbDateFormat, CultureInfo.InvariantCulture);
        }

        protected abstract string GiveDbDateFormat();

        protected abstract IDbConnection CreateDbConnection(string cnxString);

        protected abstract Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken = default);

        protected abstract DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command);

        protected abstract void OnConnectionValidationFailed(IDbConnection dbCnx, Exception exception);

        protected abstract Task OnConnectionValidationFailedAsync(IDbConnection dbCnx, Exception exception, CancellationToken cancellationToken);

        protected abstract void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts);

        protected abstract Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken);

        protected abstract bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress);

        protected abstract Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress progress, CancellationToken cancellationToken = default);
    }
}
