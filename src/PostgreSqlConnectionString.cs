/*
 * Turns PostgreSQL settings into Npgsql connection strings and back. The constructor copies a
 * PostgreSqlDBSettings into the base class and maps its SSL text to the SslMode enum.
 * InternalGetConnectionString later rebuilds the string from those stored values, and the static
 * BuildConnectionString overloads produce the same format from loose arguments. Parse reads such a
 * string into fresh settings and goes through the constructor, so values written by
 * InternalBuildConnectionString, including quoted user names and passwords, round-trip through it.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GallaTor.Data.PostgreSql {
    public sealed class PostgreSqlConnectionString : DbConnectionString {
        public PostgreSqlConnectionString(PostgreSqlDBSettings settings) : base(settings) {
            ArgumentNullException.ThrowIfNull(settings, nameof(settings));

            // Each value goes through a base class setter; InternalGetConnectionString reads these
            // values back through DBServerName, DBServerPort, DatabaseName, DBUser and DBPassword.
            SetDBServerName(settings.Server);
            SetDBServerPort(settings.Port);
            SetDatabaseName(settings.Database);
            SetDBUser(settings.User);
            SetDBPassword(settings.Password);
            // Empty or unrecognized SSL text becomes Prefer rather than failing, and new settings
            // start with empty text.
            SslMode = ProcessSslMode(settings.SslMode);
        }

        internal SslMode SslMode { get; private set; }

        /// <summary>
        /// An empty database leaves the Database pair out, so the string connects to the server
        /// without naming a database, and the SSL mode falls to Prefer.
        /// </summary>
        public static string BuildConnectionString(string sServeur, int sPort, string sUser, string sPwd) {
            return BuildConnectionString(sServeur, sPort, sUser, sPwd, string.Empty);
        }

        public static string BuildConnectionString(string sServeur, int sPort, string sUser, string sPwd, string sDatabase) {
            return InternalBuildConnectionString(sServeur, sPort, sUser, sPwd, SslMode.Prefer, sDatabase, false);
        }

        public static string BuildConnectionString(string sServeur, int sPort, string sUser, string sPwd, SslMode sslMode, string sDatabase) {
            return InternalBuildConnectionString(sServeur, sPort, sUser, sPwd, sslMode, sDatabase, false);
        }

        /// <summary>
        /// Keys are matched case-sensitively and exactly as this class writes them; unknown keys
        /// and pairs without '=' are ignored, each pair is split at its first '=' only, and a value
        /// written between double quotes comes back whole, with its doubled quotes made single.
        /// </summary>
        public static PostgreSqlConnectionString Parse(string cnxString) {
            PostgreSqlDBSettings dBSettings = new PostgreSqlDBSettings();
            // Splits only on a ';' followed by an even number of double quotes up to the end,
            // which is one lying outside any quoted value. Password="a;b";Port=5433 gives two
            // pairs, not three.
            string[] sCnxCouples = Regex.Split(cnxString, ";(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
            for(int i = 0; i < sCnxCouples.Length; i++) {
                string[] sCouple = sCnxCouples[i].Split('=', 2);
                if(sCouple.Length < 2) {
                    continue;
                }
                // Drops the outer quote characters and undoes the doubling done by QuoteValue, so
                // a stored "x""y" becomes x"y.
                if(sCouple[1].Length > 1 && sCouple[1][0] == '"') {
                    sCouple[1] = sCouple[1][1..^1].Replace("\"\"", "\"");
                }
                switch(sCouple[0]) {
                    case "Server":
                        dBSettings.Server = sCouple[1];
                        break;
                    case "Port":
                        // A non-numeric Port makes int.Parse throw FormatException, and a missing
                        // Port keeps the settings default of 5432.
                        dBSettings.Port = int.Parse(sCouple[1], CultureInfo.InvariantCulture);
                        break;
                    case "Database":
                        dBSettings.Database = sCouple[1];
                        break;
                    case "User Id":
                        dBSettings.User = sCouple[1];
                        break;
                    case "Password":
                        dBSettings.Password = sCouple[1];
                        break;
                    case "SSL Mode":
                        dBSettings.SslMode = sCouple[1];
                        break;
                }
            }
            return new PostgreSqlConnectionString(dBSettings);
        }

        /// <summary>
        /// With secured true the user and password are replaced by asterisks, so the result shows
        /// neither.
        /// </summary>
        protected override string InternalGetConnectionString(bool secured) {
            return InternalBuildConnectionString(DBServerName, DBServerPort, DBUser, DBPassword, SslMode, DatabaseName, secured);
        }

        private static string InternalBuildConnectionString(string sServeur, int sPort, string sUser, string sPwd, SslMode sslMode, string sDatabase, bool secured) {
            // Masking comes before quoting, and eight asterisks contain nothing QuoteValue reacts
            // to, so they are written bare.
            if(secured) {
                sUser = "********";
                sPwd = "********";
            }
            sUser = QuoteValue(sUser);
            sPwd = QuoteValue(sPwd);
            string sSslMode = ProcessSslMode(sslMode);
            // Server db1, port 5432, user app, password p;w, no database and Prefer give
            // Server=db1;Port=5432;User Id=app;Password="p;w";SSL Mode=prefer.
            if(!string.IsNullOrEmpty(sDatabase)) {
                return $"Server={sServeur};Port={sPort};User Id={sUser};Password={sPwd};Database={sDatabase};SSL Mode={sSslMode}";
            } else {
                return $"Server={sServeur};Port={sPort};User Id={sUser};Password={sPwd};SSL Mode={sSslMode}";
            }
        }

        /// <summary>
        /// A value holding ';', a quote or outer spaces is written between double quotes, its
        /// own double quotes doubled, so Npgsql and Parse read it whole.
        /// </summary>
        private static string QuoteValue(string sValue) {
            // Null and empty come back unchanged. So does any value with no ';', double quote or
            // apostrophe and no leading or trailing space.
            if(string.IsNullOrEmpty(sValue) || (sValue.IndexOfAny([';', '"', '\'']) < 0 && sValue.Trim() == sValue)) {
                return sValue;
            }
            return $"\"{sValue.Replace("\"", "\"\"")}\"";
        }

        private static SslMode ProcessSslMode(string sslMode) {
            // Matching ignores case, so Require and REQUIRE both give SslMode.Require, and
            // anything else falls back to Prefer.
            switch(sslMode.ToLower(CultureInfo.InvariantCulture)) {
                case "disable":
                    return SslMode.Disable;
                case "allow":
                    return SslMode.Allow;
                case "prefer":
                    return SslMode.Prefer;
                case "require":
                    return SslMode.Require;
                case "verify-ca":
                    return SslMode.VerifyCA;
                case "verify-full":
                    return SslMode.VerifyFull;
                default:
                    return SslMode.Prefer;
            }
        }

        /// <summary>
        /// Writes the lowercase keyword that the string overload reads back. A value outside the
        /// six enum members, such as one cast from an integer, throws InvalidOperationException.
        /// </summary>
        private static string ProcessSslMode(SslMode sslMode) {
            switch(sslMode) {
                case SslMode.Disable:
                    return "disable";
                case SslMode.Allow:
                    return "allow";
                case SslMode.Prefer:
                    return "prefer";
                case SslMode.Require:
                    return "require";
                case SslMode.VerifyCA:
                    return "verify-ca";
                case SslMode.VerifyFull:
                    return "verify-full";
                default:
                    throw new InvalidOperationException($"La valeur {Enum.GetName(sslMode)} n'est pas prise en charge par la fonction {nameof(ProcessSslMode)}(SslMode sslMode)");
            }
        }
    }
}
