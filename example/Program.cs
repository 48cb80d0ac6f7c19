/*
 * Builds a PostgreSQL worker from five command-line arguments and creates the database it names.
 * It then adds a table with two rows, and prints that schema's tables and a formatted SQL date.
 * The database must not exist yet, because a second creation is refused.
 */
using System;

using GallaTor.Data.PostgreSql;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// Arguments: server port user password database (a database that does not exist yet).
PostgreSqlDBSettings settings = new PostgreSqlDBSettings {
    Server = args[0],
    Port = int.Parse(args[1]),
    User = args[2],
    Password = args[3],
    Database = args[4]
};
using ServiceProvider services = new ServiceCollection().AddLogging(builder => builder.AddConsole()).BuildServiceProvider();
PostgreSqlConnectionString cnx = new PostgreSqlConnectionString(settings);
// Passing true masks user and password, so the printed text keeps the credentials off the console.
Console.WriteLine($"Connexion : {cnx.GetConnectionString(true)}");

ShopWorker worker = new ShopWorker(cnx, services);
await worker.CreateDatabaseAsync();
await worker.ExecuteAsync("CREATE TABLE product (name text NOT NULL, note text);");
await worker.ExecuteAsync("INSERT INTO product (name, note) VALUES (@name, @note);", new { name = "Café", note = "Arabica" });
// The null is cast to string so the anonymous property has a type; it is sent to the server as SQL
// NULL.
await worker.ExecuteAsync("INSERT INTO product (name, note) VALUES (@name, @note);", new { name = "Thé", note = (string)null });
Console.WriteLine($"Tables du schéma {worker.Schema} : {string.Join(", ", await worker.GetTableNamesAsync(worker.Schema))}");
Console.WriteLine($"Date SQL : {worker.FormatSqlDate(2026, 12, 13, 9, 30, 0)}");
