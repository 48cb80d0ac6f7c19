/*
 * Checks the text each BuildConnectionString overload gives, and that Npgsql opens it on the test
 * server. Also checks that Parse gives the same text back plain or masked, that empty settings
 * default to port 5432 and SSL mode prefer, and that settings of another database type are
 * refused.
 */
using GallaTor.Data.Common;
using Npgsql;
using Xunit;

namespace GallaTor.Data.PostgreSql.Tests {
    public class ConnectionStringTests {
        [Fact]
        public void BuildConnectionString_GivesEachOverloadsText_WhichNpgsqlOpens() {
            // Without a database the Database part is left out, and without an SSL mode prefer is
            // written.
            Assert.Equal("Server=h;Port=5433;User Id=u;Password=p;SSL Mode=prefer", PostgreSqlConnectionString.BuildConnectionString("h", 5433, "u", "p"));
            Assert.Equal("Server=h;Port=5433;User Id=u;Password=p;Database=d;SSL Mode=prefer", PostgreSqlConnectionString.BuildConnectionString("h", 5433, "u", "p", "d"));
            Assert.Equal("Server=h;Port=5433;User Id=u;Password=p;Database=d;SSL Mode=verify-full", PostgreSqlConnectionString.BuildConnectionString("h", 5433, "u", "p", SslMode.VerifyFull, "d"));

            PostgreSqlDBSettings settings = TestWorker.Settings();
            using NpgsqlConnection cnx = new NpgsqlConnection(PostgreSqlConnectionString.BuildConnectionString(settings.Server, settings.Port, settings.User, settings.Password, SslMode.Disable, settings.Database));
            // Open succeeding shows Npgsql accepts the built text as it stands.
            cnx.Open();
        }

        [Fact]
        public void Parse_GivesTheTextBack_PlainOrMasked() {
            // The password holds =, ; and a double quote, so it only comes back intact if its
            // quoting reads the same for Parse and for Npgsql.
            string sCnxString = PostgreSqlConnectionString.BuildConnectionString("127.0.0.1", 5432, "app", "pa=s;s\"", SslMode.Require, "shop");

            PostgreSqlConnectionString cnx = PostgreSqlConnectionString.Parse(sCnxString);

            Assert.Equal("pa=s;s\"", cnx.DBPassword);
            Assert.Equal("pa=s;s\"", new NpgsqlConnectionStringBuilder(sCnxString).Password);
            Assert.Equal(sCnxString, cnx.GetConnectionString());
            // Masking puts eight asterisks in place of both user and password and leaves every
            // other part as it was.
            Assert.Equal("Server=127.0.0.1;Port=5432;User Id=********;Password=********;Database=shop;SSL Mode=require", cnx.GetConnectionString(true));
        }

        [Fact]
        public void Settings_DefaultToPort5432AndPrefer_AndCopyOnlyPostgreSqlSettings() {
            // Empty settings still give port 5432 and SSL mode prefer, with empty server, user and
            // password parts.
            Assert.Equal("Server=;Port=5432;User Id=;Password=;SSL Mode=prefer", new PostgreSqlConnectionString(new PostgreSqlDBSettings()).GetConnectionString());

            PostgreSqlDBSettings settings = TestWorker.Settings();
            settings.SslMode = "Verify-CA";
            PostgreSqlDBSettings copy = new PostgreSqlDBSettings(settings);
            Assert.Equal(new PostgreSqlConnectionString(settings).GetConnectionString(), new PostgreSqlConnectionString(copy).GetConnectionString());

            Assert.Throws<DbSettingsMismatchException>(() => new PostgreSqlDBSettings(new OtherDbSettings()));
        }

        private sealed class OtherDbSettings : IDbSettings {
            /// <summary>
            /// Value 1 is not PostgreSql, which as the enum's first member is 0, so the copy
            /// constructor is expected to throw.
            /// </summary>
            public DatabaseType DatabaseType => (DatabaseType)1;
        }
    }
}
