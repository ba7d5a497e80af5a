/*
 * Keeps a legacy SQLite schema (patients, consultations) and the domain tables (domain_patients,
 * domain_consultations) in step, all inside one transaction. ImportAsync first copies domain rows
 * that have no legacy link into the legacy tables and writes the new legacy row id back onto them.
 * It then walks every legacy patient and consultation and updates the domain row linked by legacy
 * id, or inserts one whose GUID is hashed from that id. Patients go before consultations in both
 * directions, because each consultation finds its patient through legacy_patient_id. Name
 * splitting and the "Diagnostic : " note suffix are undone on the way back, so a row can make the
 * round trip without changing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace TalnoTix.src.Infrastructure.Persistence;

/// <summary>
/// Holds no state; each call works only through the connection and transaction it is given.
/// </summary>
public static class LegacyDomainDataMigration
{
    /// <summary>
    /// Returns the sum of rows reported by each step: exported domain-only rows, plus rows updated
    /// or inserted from the legacy tables. A patient exported in the first step and updated in the
    /// second therefore counts twice. If any step throws, the transaction is disposed without a
    /// commit, so nothing from the run is kept.
    /// </summary>
    public static async Task<int> ImportAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Every command below is bound to this transaction, as Microsoft.Data.Sqlite requires
        // while one is pending on the connection.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken) as SqliteTransaction;
        var imported = 0;
        // Without a legacy patients table there is nothing to export to or import from, so the
        // empty transaction is committed and 0 is returned.
        if (!await TableExistsAsync(connection, transaction!, "patients", cancellationToken))
        {
            await transaction!.CommitAsync(cancellationToken);
            return 0;
        }

        // Domain-only patients are exported before consultations so that their new
        // legacy_patient_id already exists when the consultation export joins on it.
        imported += await ExportDomainOnlyPatientsAsync(connection, transaction!, cancellationToken);
        if (await TableExistsAsync(connection, transaction!, "consultations", cancellationToken))
            imported += await ExportDomainOnlyConsultationsAsync(connection, transaction!, cancellationToken);

        // All rows are read into memory and the reader is disposed before the update and insert
        // commands start.
        var legacyPatients = new List<LegacyPatient>();
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT id, name, patient_number, phone, birth_date, gender, created_at FROM patients ORDER BY id;";
            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                legacyPatients.Add(new(
                    reader.GetInt64(0), reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    reader.IsDBNull(3) ? "" : reader.GetString(3),
                    reader.IsDBNull(4) ? "" : reader.GetString(4),
                    reader.IsDBNull(5) ? "" : reader.GetString(5),
                    reader.IsDBNull(6) ? "" : reader.GetString(6)));
            }
        }

        foreach (var legacy in legacyPatients)
        {
            var parts = SplitName(legacy.Name);
            // Only an exact yyyy-MM-dd birth date is kept; any other text, including the empty
            // string read from NULL, becomes NULL.
            var birth = DateOnly.TryParseExact(legacy.BirthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var b) ? b.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            // Timestamps without an offset are taken as UTC and stored in round-trip "O" form.
            // Text that does not parse falls back to the Unix epoch instead of failing the import.
            var created = DateTime.TryParse(legacy.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var c)
                ? c.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                : DateTime.UnixEpoch.ToString("O", CultureInfo.InvariantCulture);
            // A blank patient number becomes LEGACY- followed by the legacy id, e.g. legacy id 42
            // gives LEGACY-42; any other number is trimmed.
            var number = string.IsNullOrWhiteSpace(legacy.PatientNumber) ? $"LEGACY-{legacy.Id}" : legacy.PatientNumber.Trim();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // A domain name that joins to the same text keeps its parts, so a first name of two
            // words is not cut again at its first space.
            command.CommandText = """
                UPDATE domain_patients SET
                    patient_number=$number,
                    first_name=CASE WHEN trim(first_name||' '||last_name)=$first||' '||$last THEN first_name ELSE $first END,
                    last_name=CASE WHEN trim(first_name||' '||last_name)=$first||' '||$last THEN last_name ELSE $last END,
                    date_of_birth=$birth, sex=$sex,
                    phone_number=$phone, created_at_utc=$created
                WHERE legacy_patient_id=$legacyId;
                """;
            BindLegacyPatient(command, legacy, parts.first, parts.last, birth, created, number);
            var affected = await command.ExecuteNonQueryAsync(cancellationToken);
            // No domain row is linked to this legacy id yet, so one is inserted. With OR IGNORE, a
            // constraint conflict skips the row and adds 0 to the count.
            if (affected == 0)
            {
                await using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT OR IGNORE INTO domain_patients
                        (id, patient_number, first_name, last_name, date_of_birth, sex, phone_number, created_at_utc, legacy_patient_id)
                    VALUES ($id, $number, $first, $last, $birth, $sex, $phone, $created, $legacyId);
                    """;
                // The id is hashed from the legacy id, so the same legacy patient always gets the
                // same GUID, however often or wherever it is imported.
                insert.Parameters.AddWithValue("$id", StablePatientGuid(legacy.Id).ToString("D"));
                BindLegacyPatient(insert, legacy, parts.first, parts.last, birth, created, number);
                imported += await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            else imported += affected;
        }

        // Only the patients table is required, so consultations are checked for again here.
        if (await TableExistsAsync(connection, transaction!, "consultations", cancellationToken))
        {
            var legacyConsultations = new List<LegacyConsultation>();
            await using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT id, patient_id, patient_name, consulted_at, clinician, summary, practitioner_id FROM consultations ORDER BY id;";
                await using var reader = await read.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    legacyConsultations.Add(new(reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetInt64(1),
                        reader.IsDBNull(2) ? "" : reader.GetString(2), reader.IsDBNull(3) ? "" : reader.GetString(3),
                        reader.IsDBNull(4) ? "" : reader.GetString(4), reader.IsDBNull(5) ? "" : reader.GetString(5),
                        reader.IsDBNull(6) ? null : reader.GetString(6)));
            }

            foreach (var legacy in legacyConsultations)
            {
                // Consultations with no patient id or an unparseable date are skipped and not
                // counted. Dates without an offset are read as local time and stored as UTC.
                if (legacy.PatientId is null || !DateTime.TryParse(legacy.ConsultedAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out var consultationDate)) continue;
                // A GUID in practitioner_id is used first; otherwise the clinician text is
                // resolved to a user id or to a hashed GUID.
                var practitionerId = Guid.TryParse(legacy.PractitionerId, out var parsed)
                    ? parsed
                    : await ResolvePractitionerGuidAsync(connection, transaction!, legacy.Clinician, cancellationToken);
                // With stored diagnosis "Grippe" and summary "Toux", a newline and "Diagnostic :
                // Grippe", the CASE cuts the last 19 characters and any trailing CR or LF, leaving
                // "Toux". When the diagnosis is blank, or the summary does not end with it, the
                // summary is stored whole.
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The "Diagnostic : " line that the export adds to the summary is left out of the
                // notes, as the diagnosis keeps its own column.
                command.CommandText = """
                    UPDATE domain_consultations SET patient_id=(
                        SELECT id FROM domain_patients WHERE legacy_patient_id=$patientId
                    ), practitioner_id=$practitioner, consultation_date_utc=$date,
                    clinical_notes=CASE WHEN trim(COALESCE(diagnosis,''))<>'' AND substr($notes,-length('Diagnostic : '||trim(diagnosis)))='Diagnostic : '||trim(diagnosis)
                        THEN rtrim(substr($notes,1,length($notes)-length('Diagnostic : '||trim(diagnosis))),char(13,10)) ELSE $notes END
                    WHERE legacy_consultation_id=$legacyId;
                    """;
                command.Parameters.AddWithValue("$practitioner", practitionerId.ToString("D"));
                command.Parameters.AddWithValue("$date", consultationDate.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$notes", legacy.Summary);
                command.Parameters.AddWithValue("$legacyId", legacy.Id);
                command.Parameters.AddWithValue("$patientId", legacy.PatientId.Value);
                var affected = await command.ExecuteNonQueryAsync(cancellationToken);
                // The insert selects from domain_patients, so it inserts nothing and adds 0 when
                // no domain patient carries this legacy patient id. Diagnosis is left NULL, as
                // here it lives only inside the notes.
                if (affected == 0)
                {
                    await using var insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText = """
                        INSERT OR IGNORE INTO domain_consultations
                            (id, patient_id, practitioner_id, consultation_date_utc, clinical_notes, diagnosis, legacy_consultation_id)
                        SELECT $id, p.id, $practitioner, $date, $notes, NULL, $legacyId
                        FROM domain_patients p WHERE p.legacy_patient_id=$patientId;
                        """;
                    insert.Parameters.AddWithValue("$id", StableConsultationGuid(legacy.Id).ToString("D"));
                    insert.Parameters.AddWithValue("$practitioner", practitionerId.ToString("D"));
                    insert.Parameters.AddWithValue("$date", consultationDate.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                    insert.Parameters.AddWithValue("$notes", legacy.Summary);
                    insert.Parameters.AddWithValue("$legacyId", legacy.Id);
                    insert.Parameters.AddWithValue("$patientId", legacy.PatientId.Value);
                    imported += await insert.ExecuteNonQueryAsync(cancellationToken);
                }
                else imported += affected;
            }
        }

        await transaction!.CommitAsync(cancellationToken);
        return imported;
    }

    /// <summary>
    /// Binds the parameters shared by the patient UPDATE and INSERT; the INSERT adds its own $id.
    /// Blank sex and phone become NULL instead of empty text.
    /// </summary>
    private static void BindLegacyPatient(SqliteCommand command, LegacyPatient legacy,
        string first, string last, string? birth, string created, string number)
    {
        command.Parameters.AddWithValue("$number", number);
        command.Parameters.AddWithValue("$first", first);
        command.Parameters.AddWithValue("$last", last);
        command.Parameters.AddWithValue("$birth", (object?)birth ?? DBNull.Value);
        command.Parameters.AddWithValue("$sex", string.IsNullOrWhiteSpace(legacy.Gender) ? DBNull.Value : legacy.Gender);
        command.Parameters.AddWithValue("$phone", string.IsNullOrWhiteSpace(legacy.Phone) ? DBNull.Value : legacy.Phone);
        command.Parameters.AddWithValue("$created", created);
        command.Parameters.AddWithValue("$legacyId", legacy.Id);
    }

    /// <summary>
    /// Copies each domain patient without a legacy link into the legacy patients table and writes
    /// the new rowid back as its legacy_patient_id. The legacy pass in ImportAsync then finds and
    /// updates that same row instead of inserting a second one. Returns the number of rows read.
    /// </summary>
    private static async Task<int> ExportDomainOnlyPatientsAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        var patients = new List<DomainPatient>();
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = """
                SELECT id, patient_number, first_name, last_name, date_of_birth, sex, phone_number, created_at_utc
                FROM domain_patients WHERE legacy_patient_id IS NULL ORDER BY rowid;
                """;
            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                patients.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.IsDBNull(4) ? "" : reader.GetString(4), reader.IsDBNull(5) ? "" : reader.GetString(5),
                    reader.IsDBNull(6) ? "" : reader.GetString(6), reader.GetString(7)));
        }

        foreach (var patient in patients)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO patients(name, patient_number, phone, birth_date, gender, notes, created_at)
                VALUES($name, $number, $phone, $birth, $gender, '', $created);
                """;
            // First and last names are joined by a space, e.g. "Ana Maria" and "Silva" give "Ana
            // Maria Silva". The import later splits this at the first space, and the CASE in its
            // update keeps the original parts. NULL columns were read as "" and are written as
            // empty strings.
            command.Parameters.AddWithValue("$name", $"{patient.FirstName} {patient.LastName}".Trim());
            command.Parameters.AddWithValue("$number", patient.PatientNumber);
            command.Parameters.AddWithValue("$phone", patient.Phone);
            command.Parameters.AddWithValue("$birth", patient.BirthDate);
            command.Parameters.AddWithValue("$gender", patient.Sex);
            command.Parameters.AddWithValue("$created", patient.CreatedAt);
            await command.ExecuteNonQueryAsync(cancellationToken);
            await using var idCommand = connection.CreateCommand();
            idCommand.Transaction = transaction;
            // last_insert_rowid is read on the same connection right after the insert, so it is
            // the id of the patients row just added.
            idCommand.CommandText = "SELECT last_insert_rowid();";
            var legacyId = Convert.ToInt64(await idCommand.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE domain_patients SET legacy_patient_id=$legacyId WHERE id=$id;";
            update.Parameters.AddWithValue("$legacyId", legacyId);
            update.Parameters.AddWithValue("$id", patient.Id);
            await update.ExecuteNonQueryAsync(cancellationToken);
        }
        return patients.Count;
    }

    /// <summary>
    /// Copies each unlinked domain consultation into the legacy consultations table and links it
    /// back the same way as patients. Returns the number of rows read, including those not copied
    /// because their patient has no legacy row.
    /// </summary>
    private static async Task<int> ExportDomainOnlyConsultationsAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        var consultations = new List<DomainConsultation>();
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = """
                SELECT c.id, c.patient_id, c.practitioner_id, c.consultation_date_utc, c.clinical_notes, c.diagnosis
                FROM domain_consultations c
                WHERE c.legacy_consultation_id IS NULL
                ORDER BY c.rowid;
                """;
            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                consultations.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.IsDBNull(4) ? "" : reader.GetString(4), reader.IsDBNull(5) ? "" : reader.GetString(5)));
        }

        foreach (var consultation in consultations)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The SELECT inserts nothing when the domain patient has no legacy_patient_id or its
            // legacy row is missing. The patient name comes from the legacy row. The clinician is
            // the matching user's username or, with no match, the practitioner id text itself.
            command.CommandText = """
                INSERT INTO consultations(patient_id, patient_name, consulted_at, clinician, practitioner_id, summary, created_at)
                SELECT p.legacy_patient_id, legacy.name, $date, COALESCE(u.username, $practitioner),
                       $practitioner, $summary, CURRENT_TIMESTAMP
                FROM domain_patients p
                JOIN patients legacy ON legacy.id=p.legacy_patient_id
                LEFT JOIN hospital_users u ON u.id=$practitioner
                WHERE p.id=$patientId AND p.legacy_patient_id IS NOT NULL;
                """;
            command.Parameters.AddWithValue("$date", consultation.Date);
            command.Parameters.AddWithValue("$practitioner", consultation.PractitionerId);
            command.Parameters.AddWithValue("$summary", CombineNotes(consultation.Notes, consultation.Diagnosis));
            command.Parameters.AddWithValue("$patientId", consultation.PatientId);
            var inserted = await command.ExecuteNonQueryAsync(cancellationToken);
            // Nothing was inserted, so last_insert_rowid would still hold an earlier row's id;
            // this consultation stays unlinked.
            if (inserted == 0) continue;
            await using var idCommand = connection.CreateCommand();
            idCommand.Transaction = transaction;
            idCommand.CommandText = "SELECT last_insert_rowid();";
            var legacyId = Convert.ToInt64(await idCommand.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE domain_consultations SET legacy_consultation_id=$legacyId WHERE id=$id;";
            update.Parameters.AddWithValue("$legacyId", legacyId);
            update.Parameters.AddWithValue("$id", consultation.Id);
            await update.ExecuteNonQueryAsync(cancellationToken);
        }
        return consultations.Count;
    }

    /// <summary>
    /// Joins the trimmed notes and a "Diagnostic : " line with Environment.NewLine, dropping blank
    /// parts. Notes "Toux" and diagnosis "Grippe" give "Toux", a newline, then "Diagnostic :
    /// Grippe"; empty notes give just the diagnostic line. The consultation update strips this
    /// suffix again, and its rtrim of CR and LF covers both newline forms.
    /// </summary>
    private static string CombineNotes(string notes, string diagnosis) =>
        string.Join(Environment.NewLine, new[] { notes.Trim(), string.IsNullOrWhiteSpace(diagnosis) ? "" : "Diagnostic : " + diagnosis.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// The same prefix and key always hash to the same GUID, and the different prefixes keep a
    /// patient and a consultation with equal legacy ids apart.
    /// </summary>
    public static Guid StablePatientGuid(long legacyId) => StableGuid($"legacy-patient:{legacyId}");
    public static Guid StableConsultationGuid(long legacyId) => StableGuid($"legacy-consultation:{legacyId}");
    /// <summary>
    /// Clinician text is trimmed and upper-cased, so " abc" and "ABC" share a GUID; all blank text
    /// maps to the single "unknown" key.
    /// </summary>
    public static Guid StablePractitionerGuid(string clinician) => StableGuid("legacy-practitioner:" + (string.IsNullOrWhiteSpace(clinician) ? "unknown" : clinician.Trim().ToUpperInvariant()));

    /// <summary>
    /// Tries, in order: the clinician text as a GUID, then a case-insensitive username match in
    /// hospital_users whose id parses as a GUID, and finally the hashed practitioner GUID.
    /// </summary>
    private static async Task<Guid> ResolvePractitionerGuidAsync(SqliteConnection connection, SqliteTransaction transaction, string clinician, CancellationToken cancellationToken)
    {
        if (Guid.TryParse(clinician, out var parsed)) return parsed;
        if (!string.IsNullOrWhiteSpace(clinician))
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT id FROM hospital_users WHERE username=$username COLLATE NOCASE LIMIT 1;";
            command.Parameters.AddWithValue("$username", clinician.Trim());
            // An id that is NULL, absent or not text fails the cast to string and the parse, and
            // falls through to the hashed GUID.
            if (Guid.TryParse(await command.ExecuteScalarAsync(cancellationToken) as string, out var existing)) return existing;
        }
        return StablePractitionerGuid(clinician);
    }

    /// <summary>
    /// Looks the name up in sqlite_master; any returned row means the table exists.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, SqliteTransaction transaction, string table, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name;";
        command.Parameters.AddWithValue("$name", table);
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Splits at the first space: "Ana Maria Silva" gives "Ana" and "Maria Silva". A name with no
    /// space, including an empty one, becomes the first name whole, and the last name gets a fixed
    /// placeholder.
    /// </summary>
    private static (string first, string last) SplitName(string fullName)
    {
        var trimmed = fullName.Trim();
        var separator = trimmed.IndexOf(' ');
        return separator >= 0
            ? (trimmed[..separator].Trim(), trimmed[(separator + 1)..].Trim())
            : (trimmed, "(nom non séparé)");
    }

    /// <summary>
    /// Takes the first 16 of the 32 SHA-256 bytes of the UTF-8 text as the GUID bytes, so the
    /// result depends only on the input string.
    /// </summary>
    private static Guid StableGuid(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return new(bytes.AsSpan(0, 16));
    }

    /// <summary>
    /// NULL legacy columns are read as empty strings, except the consultation's patient and
    /// practitioner ids. Those stay null and drive the skip and the practitioner fallback in
    /// ImportAsync.
    /// </summary>
    private sealed record LegacyPatient(long Id, string Name, string PatientNumber, string Phone, string BirthDate, string Gender, string CreatedAt);
    private sealed record LegacyConsultation(long Id, long? PatientId, string PatientName, string ConsultedAt, string Clinician, string Summary, string? PractitionerId);
    /// <summary>
    /// Domain rows about to be exported; their nullable columns are read as empty strings and
    /// written to the legacy tables that way.
    /// </summary>
    private sealed record DomainPatient(string Id, string PatientNumber, string FirstName, string LastName, string BirthDate, string Sex, string Phone, string CreatedAt);
    private sealed record DomainConsultation(string Id, string PatientId, string PractitionerId, string Date, string Notes, string Diagnosis);
}
