using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace EmdsForArcGisPro3.Tests;

// The data layer loads SpatiaLite (mod_spatialite) into its connections. Debian's mod_spatialite is linked against the system
// libsqlite3, and mixing it with the SQLite bundled with Microsoft.Data.Sqlite (e_sqlite3) crashes the test host: the tests run on
// the system libsqlite3, set after Microsoft.Data.Sqlite has set up its own.
internal static class SystemSqlite
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test touches SQLite.
    /// </summary>
    [ModuleInitializer]
    internal static void Use()
    {
        // Running SqliteConnection's static constructor now does its own provider setup first, so
        // it cannot later replace the provider set next.
        RuntimeHelpers.RunClassConstructor(typeof(SqliteConnection).TypeHandle);
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
    }
}
