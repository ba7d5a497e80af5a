/*
 * Creates a throwaway SQLite database file in its own temporary folder and gives a connection
 * factory for it. Dispose clears connection pools before deleting the folder, since pooled
 * connections can keep the file open.
 */
using TalnoTix.src.Infrastructure.Persistence;

namespace TalnoTix.Tests;

/// <summary>A database file in a folder of its own, removed afterwards.</summary>
internal sealed class TempDatabase : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("talnotix-").FullName;
    public string Path => System.IO.Path.Combine(Folder, "talnotix.db");
    public SqliteConnectionFactory Factory { get; }

    public TempDatabase() => Factory = new SqliteConnectionFactory(Path);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
