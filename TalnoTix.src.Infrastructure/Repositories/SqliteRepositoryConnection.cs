using Microsoft.Data.Sqlite;
using TalnoTix.src.Infrastructure.Persistence;

namespace TalnoTix.src.Infrastructure.Repositories;

internal static class SqliteRepositoryConnection
{
    /// <summary>
    /// Runs the factory's initialization, and so the legacy sync, before every call, then returns
    /// an open connection that the caller disposes.
    /// </summary>
    internal static async Task<SqliteConnection> OpenInitializedAsync(this SqliteConnectionFactory factory, CancellationToken cancellationToken)
    {
        await factory.InitializeAsync(cancellationToken);
        var connection = factory.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
