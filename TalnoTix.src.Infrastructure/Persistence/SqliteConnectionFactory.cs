/*
 * Manages one SQLite database file: the constructor fixes where the file lives and builds a
 * connection string, and each other public member opens its own short-lived connection from it.
 * InitializeAsync has to run first, because it creates the tables, adds columns that older files
 * lack, builds the legacy-id indexes and then hands the open connection to
 * LegacyDomainDataMigration.ImportAsync. WriteAuditAsync appends one row per call to the audit
 * table, which InitializeAsync protects against updates and deletes.
 */
using Microsoft.Data.Sqlite;

namespace TalnoTix.src.Infrastructure.Persistence;

public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(string? databasePath = null)
    {
        // With no path given, the file goes under the per-user local application data folder, as
        // <LocalAppData>/TalnoTix/talnotix.db, and SpecialFolderOption.Create makes sure that base
        // folder exists.
        databasePath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "TalnoTix",
            "talnotix.db");

        // A bare file name such as "talnotix.db" gives an empty directory, so no folder is created
        // and the file resolves against the current working directory.
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ReadWriteCreate lets the first open create the file. SQLite enforces foreign keys per
        // connection, so ForeignKeys = true in the string turns enforcement on for every
        // connection this factory hands out.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true
        }.ToString();
    }

    /// <summary>
    /// Returns a new, unopened connection on each call, and the caller opens and disposes it.
    /// </summary>
    public SqliteConnection CreateConnection() => new(_connectionString);

    /// <summary>
    /// Opens a separate connection for each entry, so security_audit_log must already exist from
    /// InitializeAsync.
    /// </summary>
    public async Task WriteAuditAsync(string actor, string action, string details, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO security_audit_log(actor, action, details, created_at_utc)
            VALUES($actor, $action, $details, $created);
            """;
        // A blank or whitespace actor is stored as "unknown" and any other actor is trimmed, so "
        // admin " is stored as "admin".
        command.Parameters.AddWithValue("$actor", string.IsNullOrWhiteSpace(actor) ? "unknown" : actor.Trim());
        command.Parameters.AddWithValue("$action", action);
        command.Parameters.AddWithValue("$details", details);
        // The round-trip "O" format of a UTC time always has the same width and ends in Z, so
        // these strings sort in time order as text, which is what the created_at_utc index relies
        // on.
        command.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // IF NOT EXISTS makes this batch safe to run again, but it leaves tables that already
        // exist unchanged, which is why missing columns are added separately below. The two
        // triggers abort any UPDATE or DELETE on the audit log, so rows there can only be
        // inserted.
        command.CommandText = """
            PRAGMA foreign_keys = ON;
            CREATE TABLE IF NOT EXISTS patients (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                patient_number TEXT NOT NULL DEFAULT '',
                phone TEXT NOT NULL DEFAULT '',
                birth_date TEXT NOT NULL DEFAULT '',
                gender TEXT NOT NULL DEFAULT '',
                notes TEXT NOT NULL DEFAULT '',
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
            );
            CREATE TABLE IF NOT EXISTS consultations (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                patient_id INTEGER NULL REFERENCES patients(id),
                patient_name TEXT NOT NULL,
                consulted_at TEXT NOT NULL,
                clinician TEXT NOT NULL DEFAULT '',
                practitioner_id TEXT NULL,
                summary TEXT NOT NULL DEFAULT '',
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
            );
            CREATE TABLE IF NOT EXISTS appointments (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                patient_id INTEGER NULL REFERENCES patients(id),
                patient_name TEXT NOT NULL,
                scheduled_at TEXT NOT NULL,
                reason TEXT NOT NULL DEFAULT '',
                status TEXT NOT NULL DEFAULT 'Planifié',
                created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
            );
            CREATE INDEX IF NOT EXISTS ix_appointments_patient_date ON appointments(patient_id, scheduled_at);
            CREATE TABLE IF NOT EXISTS domain_patients (
                id TEXT PRIMARY KEY NOT NULL,
                patient_number TEXT NOT NULL UNIQUE,
                first_name TEXT NOT NULL,
                last_name TEXT NOT NULL,
                date_of_birth TEXT NULL,
                sex TEXT NULL,
                phone_number TEXT NULL,
                created_at_utc TEXT NOT NULL,
                legacy_patient_id INTEGER NULL UNIQUE
            );
            CREATE INDEX IF NOT EXISTS ix_domain_patients_name
                ON domain_patients(last_name, first_name);
            CREATE TABLE IF NOT EXISTS domain_consultations (
                id TEXT PRIMARY KEY NOT NULL,
                patient_id TEXT NOT NULL REFERENCES domain_patients(id),
                practitioner_id TEXT NOT NULL,
                consultation_date_utc TEXT NOT NULL,
                clinical_notes TEXT NULL,
                diagnosis TEXT NULL,
                legacy_consultation_id INTEGER NULL UNIQUE
            );
            CREATE INDEX IF NOT EXISTS ix_domain_consultations_patient_date
                ON domain_consultations(patient_id, consultation_date_utc);
            CREATE TABLE IF NOT EXISTS security_audit_log (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                actor TEXT NOT NULL,
                action TEXT NOT NULL,
                details TEXT NOT NULL DEFAULT '',
                created_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_security_audit_log_date ON security_audit_log(created_at_utc);
            CREATE TABLE IF NOT EXISTS hospital_users (
                id TEXT PRIMARY KEY NOT NULL,
                username TEXT NOT NULL COLLATE NOCASE UNIQUE,
                password_hash TEXT NOT NULL,
                role TEXT NOT NULL,
                is_active INTEGER NOT NULL DEFAULT 1
            );
            CREATE TRIGGER IF NOT EXISTS trg_security_audit_no_update
                BEFORE UPDATE ON security_audit_log BEGIN SELECT RAISE(ABORT, 'security audit log is append-only'); END;
            CREATE TRIGGER IF NOT EXISTS trg_security_audit_no_delete
                BEFORE DELETE ON security_audit_log BEGIN SELECT RAISE(ABORT, 'security audit log is append-only'); END;
            """;
        await command.ExecuteNonQueryAsync(cancellationToken);

        // Additive, idempotent migration for pre-existing databases. New/clean
        // databases already include these columns; older databases keep their
        // data and receive the missing nullable columns.
        await EnsureColumnAsync(connection, "patients", "patient_number",
            "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "consultations", "patient_id",
            "INTEGER NULL REFERENCES patients(id)");
        await EnsureColumnAsync(connection, "consultations", "practitioner_id",
            "TEXT NULL");
        // The CREATE TABLE above does not include doctor_name, chief_complaint, triage_notes or
        // vitals, so new and old databases alike get these columns only through these calls. Each
        // one is NOT NULL with a default, because ALTER TABLE ADD COLUMN needs a default to fill
        // existing rows.
        await EnsureColumnAsync(connection, "appointments", "doctor_name", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "appointments", "chief_complaint", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "appointments", "triage_notes", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "appointments", "vitals", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "domain_patients", "legacy_patient_id",
            "INTEGER NULL");
        await EnsureColumnAsync(connection, "domain_consultations", "legacy_consultation_id",
            "INTEGER NULL");
        // These unique indexes must come after the EnsureColumnAsync calls, because CREATE INDEX
        // fails on an older domain table that lacks the legacy id column. SQLite treats NULLs as
        // distinct, so rows with no legacy id do not collide.
        await using (var migrationIndexes = connection.CreateCommand())
        {
            migrationIndexes.CommandText = """
CREATE UNIQUE INDEX IF NOT EXISTS ux_domain_patients_legacy_id ON domain_patients(legacy_patient_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_domain_consultations_legacy_id ON domain_consultations(legacy_consultation_id);
""";
            await migrationIndexes.ExecuteNonQueryAsync(cancellationToken);
        }

        // Runs last on the same open connection, once every table, column and index above exists.
        await LegacyDomainDataMigration.ImportAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Reads the table's column list and adds the column only when no existing name matches, so
    /// calling it again changes nothing.
    /// </summary>
    private static async Task EnsureColumnAsync(
        SqliteConnection connection,
        string table,
        string column,
        string definition)
    {
        await using var pragma = connection.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({table})";
        await using (var reader = await pragma.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        // The reader block above is already closed when this ALTER runs on the same connection.
        await using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        await alter.ExecuteNonQueryAsync();
    }
}
