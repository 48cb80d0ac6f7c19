/*
 * Holds the server, port, database, credentials and SSL mode text that PostgreSqlConnectionString
 * turns into a connection string. New settings default to port 5432 and empty strings. The copying
 * constructor takes an IDbSettings that reports PostgreSql and copies its six values.
 */
using System;

using GallaTor.Data.Common;
using GallaTor.Hosting;
using GallaTor.Logging;

namespace GallaTor.Data.PostgreSql {
    public sealed class PostgreSqlDBSettings : IDbSettings, IApplicationSettings {
        public PostgreSqlDBSettings() {
            Port = 5432;
            Server = string.Empty;
            Database = string.Empty;
            User = string.Empty;
            Password = string.Empty;
            SslMode = string.Empty;
        }
        public PostgreSqlDBSettings(IDbSettings dbSettings) {
            ArgumentNullException.ThrowIfNull(dbSettings, nameof(dbSettings));
            // A different database type goes to DbSettingsMismatchException.ThrowIfMismatch. The
            // cast below also needs the object to be this class, or it throws
            // InvalidCastException.
            if(dbSettings.DatabaseType != DatabaseType.PostgreSql) {
                DbSettingsMismatchException.ThrowIfMismatch(DatabaseType.PostgreSql, dbSettings);
            }
            PostgreSqlDBSettings pstgSettings = (PostgreSqlDBSettings)dbSettings;
            this.Server = pstgSettings.Server;
            this.Port = pstgSettings.Port;
            this.Database = pstgSettings.Database;
            this.User = pstgSettings.User;
            this.Password = pstgSettings.Password;
            this.SslMode = pstgSettings.SslMode;
        }

        #region "IDbSettings Implementation"

        public DatabaseType DatabaseType {
            get { return DatabaseType.PostgreSql; }
        }

        public string Server { get; set; }

        public int Port { get; set; }

        public string Database { get; set; }

        [HideInLog]
        public string User { get; set; }

        [HideInLog]
        public string Password { get; set; }

        /// <summary>
        /// Kept as free text. PostgreSqlConnectionString maps it to SslMode without regard to case
        /// and treats empty or unknown text as Prefer.
        /// </summary>
        public string SslMode { get; set; }
        #endregion
    }

    /// <summary>
    /// default(SslMode) is Disable, the first member, not the Prefer fallback used when SSL text is
    /// parsed.
    /// </summary>
    public enum SslMode {
        Disable,
        Allow,
        Prefer,
        Require,
        VerifyCA,
        VerifyFull
    }
}
