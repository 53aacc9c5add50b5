/*
 * Checks SqliteSupportServices' row insert, keyed update and table copy against a SQLite file
 * named uniquely for each test instance. The Sql helper creates tables and reads back one value,
 * optionally with SpatiaLite loaded for the geometry functions, and Stands builds the in-memory
 * rows to write.
 */
using System.Data;
using EmdsForArcGisPro3.DatabaseServices;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

// SqliteSupportServices' copy and insert routines, on a database of their own.
public class DataCopyTests : IDisposable
{
    private readonly string _database = Path.Combine(Path.GetTempPath(), "emds" + Guid.NewGuid().ToString("N") + ".sqlite");

    /// <summary>
    /// Pooled connections, such as the one UpdateRowsByTheirKey opens without Pooling=False, can
    /// keep the file open; clearing the pools first lets File.Delete remove it.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_database);
    }

    private object Sql(string sql, bool spatial = false)
    {
        // Pooling is off so that each helper call really closes its connection to the file.
        using var connection = new SqliteConnection("Data Source=" + _database + ";Pooling=False");
        connection.Open();
        if (spatial)
        {
            connection.EnableExtensions(true);
            connection.LoadExtension("mod_spatialite");
        }
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private static DataTable Stands(params object[][] rows)
    {
        var table = new DataTable("stands");
        table.Columns.Add("objectid", typeof(int));
        table.Columns.Add("name", typeof(string));
        foreach (var row in rows)
            table.Rows.Add(row);
        return table;
    }

    // A new row without a key gets one from the table.
    [Fact]
    public void InsertARowWithoutAKey()
    {
        // AUTOINCREMENT lets SQLite assign the key of the row given DBNull, 1 in an empty table,
        // while the row given 7 keeps its key.
        Sql("CREATE TABLE stands (objectid INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT)");

        SqliteSupportServices.InsertDataIntoSqliteAsync(_database, "stands", Stands(new object[] { DBNull.Value, "upper" }, new object[] { 7, "lower" }), "objectid", null);

        // Ordering inside the subquery makes group_concat list the rows by objectid.
        Assert.Equal("1:upper,7:lower", Sql("SELECT group_concat(objectid || ':' || name) FROM (SELECT * FROM stands ORDER BY objectid)"));
    }

    [Fact]
    public void UpdateRowsByTheirKey()
    {
        Sql("CREATE TABLE stands (objectid INTEGER PRIMARY KEY, name TEXT); INSERT INTO stands VALUES (1, 'x'), (2, 'y');");

        using (var connection = new SqliteConnection("Data Source=" + _database))
        {
            connection.Open();
            // The update text names its parameters @name and @objectid after the DataTable's
            // columns, and objectid is passed as the key column.
            SqliteSupportServices.InsertDataIntoSqliteAsync(Stands(new object[] { 1, "upper" }, new object[] { 2, "lower" }), connection,
                "update stands set name = @name where objectid = @objectid", false, "objectid", null);
        }

        Assert.Equal("1:upper,2:lower", Sql("SELECT group_concat(objectid || ':' || name) FROM (SELECT * FROM stands ORDER BY objectid)"));
    }

    // Shapes given as well-known text become the table's geometry.
    [Fact]
    public async Task CopyATableWithWellKnownTextShapes()
    {
        // InitSpatialMetadata creates SpatiaLite's metadata tables in the file before the copy.
        Sql("SELECT InitSpatialMetadata(1)", true);
        var stands = Stands(new object[] { 1, "upper" }, new object[] { 2, "lower" });
        stands.Columns.Add("shape", typeof(string));
        stands.PrimaryKey = new[] { stands.Columns["objectid"] };
        stands.Rows[0]["shape"] = "POLYGON ((0 0, 2 0, 2 2, 0 2, 0 0))";
        stands.Rows[1]["shape"] = "POLYGON ((2 0, 4 0, 4 2, 2 2, 2 0))";

        await SqliteSupportServices.CopyDataTableToSqliteDbAsync(_database, "copied", stands, null, true);

        // Each polygon is a 2 by 2 square with area 4, so ST_Area can only return 4.0 if the text
        // became real geometry.
        Assert.Equal("upper:4.0,lower:4.0", Sql("SELECT group_concat(name || ':' || ST_Area(shape)) FROM (SELECT * FROM copied ORDER BY objectid)", true));
    }
}
