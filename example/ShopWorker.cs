/*
 * Runs one SQL statement with optional parameters on a freshly opened and validated connection,
 * then frees that connection whether the statement succeeds or throws.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

using Dapper;
using GallaTor.Data.PostgreSql;

/// <summary>
/// The caller's worker: runs its own commands through the provider's connections and commands.
/// </summary>
internal sealed class ShopWorker : PostgreSqlDapperWorker {
    public ShopWorker(PostgreSqlConnectionString cnx, IServiceProvider serviceProvider) : base(cnx, serviceProvider, "public") { }

    public async Task ExecuteAsync(string sql, object parameters = null) {
        // Starts as null so the finally block can run even when opening fails; FreeDbConnection
        // ignores a null connection.
        IDbConnection dbCnx = null;
        try {
            dbCnx = await GetDbConnectionAsync();
            using DbCommand cmd = CreateDbCommand(dbCnx, new CommandDefinition(sql, parameters));
            await cmd.ExecuteNonQueryAsync();
        }
        finally {
            FreeDbConnection(dbCnx);
        }
    }
}
