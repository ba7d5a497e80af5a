/*
 * Covers bed admissions and lab orders in the care repository, the tax arithmetic of the country
 * billing policy, and the import of rows between the legacy tables (patients, consultations) and
 * the domain tables. The migration tests build the legacy schema by hand on the temp file before
 * InitializeAsync runs. They then use ScalarAsync to count rows in both schemas after a repeated
 * import, which shows that the second run adds nothing.
 */
using Microsoft.Data.Sqlite;
using TalnoTix.src.Domain.Entities;
using TalnoTix.src.Infrastructure.Persistence;
using TalnoTix.src.Infrastructure.Repositories;

namespace TalnoTix.Tests;

public sealed class CareBillingAndMigrationTests : IDisposable
{
    private readonly TempDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Runs a single-value query on its own connection and converts the result to long so callers
    /// can compare it with literals such as 2L.
    /// </summary>
    private async Task<long> ScalarAsync(string sql)
    {
        await using var connection = _db.Factory.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    [Fact]
    public async Task An_occupied_bed_is_refused_until_discharge_and_a_lab_result_is_recorded_once()
    {
        var patient = new Patient { PatientNumber = "PAT-1", FirstName = "Awa", LastName = "Diallo" };
        await new SqlitePatientRepository(_db.Factory).AddAsync(patient);
        var care = new SqliteHospitalCareRepository(_db.Factory);
        // Guid.Empty goes in and the returned id is used afterwards, so AddBedAsync assigns the
        // bed's id itself.
        var bed = await care.AddBedAsync(new HospitalBed(Guid.Empty, "Médecine", "12", "A"));

        var admission = await care.AdmitAsync(patient.Id, bed, DateTime.UtcNow.AddHours(-2), "Médecine interne", "Pneumopathie");
        // A second admission to an occupied bed fails; after DischargeAsync the bed is listed as
        // available again and no open admission remains.
        await Assert.ThrowsAsync<InvalidOperationException>(() => care.AdmitAsync(patient.Id, bed, DateTime.UtcNow, "Médecine interne", "Deuxième"));
        Assert.Empty(await care.GetAvailableBedsAsync());
        await care.DischargeAsync(admission, DateTime.UtcNow);
        Assert.Equal(bed, Assert.Single(await care.GetAvailableBedsAsync()).Id);
        Assert.Empty(await care.GetAdmissionsAsync(includeDischarged: false));

        // The order is requested with null as its second argument, which the repository accepts.
        var order = await care.RequestLabTestAsync(patient.Id, null, "NFS", "Dr Martin");
        await care.RecordLabResultAsync(order, "Normal");
        // A result can be recorded only once; the second call throws instead of overwriting, and
        // the stored order keeps "Normal" with status "Résultat disponible".
        await Assert.ThrowsAsync<InvalidOperationException>(() => care.RecordLabResultAsync(order, "Corrigé"));
        var stored = Assert.Single(await care.GetLabOrdersAsync(patient.Id));
        Assert.Equal(("Résultat disponible", "Normal"), (stored.Status, stored.Result));
    }

    [Fact]
    public void Billing_policy_splits_tax_from_prices_including_or_excluding_it()
    {
        // Worked numbers: with 18% included, 118 splits into 100 net and 18 tax; with it excluded,
        // 100 net gains 18 tax for 118. At 16.66% on 10 the tax of 0.1666×10 = 1.666 is rounded to
        // 1.67, giving 11.67.
        Assert.Equal((100m, 18m, 118m), new CountryBillingPolicy("SN", "XOF", 18m, PricesIncludeTax: true).Calculate(118m));
        Assert.Equal((100m, 18m, 118m), new CountryBillingPolicy("SN", "XOF", 18m).Calculate(100m));
        Assert.Equal((10m, 1.67m, 11.67m), new CountryBillingPolicy("CD", "CDF", 16.66m).Calculate(10m));
        // A three-letter country code is rejected, a rate of 120 fails Validate, and a negative
        // amount is out of range.
        Assert.Throws<ArgumentException>(() => new CountryBillingPolicy("SEN", "XOF", 18m).Calculate(1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => new CountryBillingPolicy("SN", "XOF", 120m).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new CountryBillingPolicy("SN", "XOF", 18m).Calculate(-1m));
    }

    [Fact]
    public async Task A_legacy_database_gets_stable_domain_rows_once()
    {
        // The legacy tables are created on the bare file before the factory initialises it, so
        // InitializeAsync finds legacy rows to import.
        await using (var legacy = new SqliteConnection($"Data Source={_db.Path}"))
        {
            await legacy.OpenAsync();
            await using var create = legacy.CreateCommand();
            create.CommandText = """
                CREATE TABLE patients(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, phone TEXT NOT NULL DEFAULT '',
                    birth_date TEXT NOT NULL DEFAULT '', gender TEXT NOT NULL DEFAULT '', notes TEXT NOT NULL DEFAULT '',
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP);
                CREATE TABLE consultations(id INTEGER PRIMARY KEY AUTOINCREMENT, patient_id INTEGER NULL, patient_name TEXT NOT NULL,
                    consulted_at TEXT NOT NULL, clinician TEXT NOT NULL DEFAULT '', summary TEXT NOT NULL DEFAULT '');
                INSERT INTO patients(name, phone, birth_date) VALUES ('Awa Diallo Ndiaye', '770000000', '1985-04-17'), ('Moussa', '', 'inconnue');
                INSERT INTO consultations(patient_id, patient_name, consulted_at, clinician, summary) VALUES (1, 'Awa Diallo Ndiaye', '2024-03-05 09:30', 'Dr Martin', 'Fièvre');
                """;
            await create.ExecuteNonQueryAsync();
        }

        await _db.Factory.InitializeAsync();
        var patients = new SqlitePatientRepository(_db.Factory);
        // StablePatientGuid maps a legacy integer id to a fixed Guid, so the test can look up
        // imported rows directly, and a rerun of the import targets the same ids.
        var awa = (await patients.GetByIdAsync(LegacyDomainDataMigration.StablePatientGuid(1)))!;
        var moussa = (await patients.GetByIdAsync(LegacyDomainDataMigration.StablePatientGuid(2)))!;
        // "Awa Diallo Ndiaye" is split at the first space into "Awa" and "Diallo Ndiaye", the
        // number is "LEGACY-" plus the old id, and the text date becomes a DateOnly.
        Assert.Equal(("Awa", "Diallo Ndiaye", "LEGACY-1", new DateOnly(1985, 4, 17)), (awa.FirstName, awa.LastName, awa.PatientNumber, awa.DateOfBirth));
        // A one-word name gets the placeholder last name "(nom non séparé)", and the unparsable
        // date "inconnue" becomes null instead of failing the import.
        Assert.Equal("(nom non séparé)", moussa.LastName);
        Assert.Null(moussa.DateOfBirth);
        var consultation = Assert.Single(await new SqliteConsultationRepository(_db.Factory).GetForPatientAsync(awa.Id));
        // The practitioner id is derived from the clinician name in lower case, as "dr martin"
        // shows, so consultations by the same clinician share one id.
        Assert.Equal((LegacyDomainDataMigration.StableConsultationGuid(1), "Dr Martin", LegacyDomainDataMigration.StablePractitionerGuid("dr martin")),
            (consultation.Id, consultation.PractitionerName, consultation.PractitionerId));

        await using (var connection = _db.Factory.CreateConnection())
        {
            await connection.OpenAsync();
            // A second ImportAsync on an already imported database must leave two domain patients,
            // one domain consultation and two legacy patient rows.
            await LegacyDomainDataMigration.ImportAsync(connection);
        }
        Assert.Equal((2L, 1L, 2L), (await ScalarAsync("SELECT COUNT(*) FROM domain_patients"), await ScalarAsync("SELECT COUNT(*) FROM domain_consultations"), await ScalarAsync("SELECT COUNT(*) FROM patients")));
    }

    [Fact]
    public async Task Domain_only_rows_keep_their_name_parts_and_notes_through_the_legacy_sync()
    {
        // Here the domain schema exists first and the patient lives only in the domain tables, so
        // the import has to write in the other direction, into the legacy patients table.
        await _db.Factory.InitializeAsync();
        var patientId = Guid.NewGuid();
        await using (var connection = _db.Factory.CreateConnection())
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // Dropping consultations leaves the legacy patients table without its consultations
            // partner, and the GUIDs go into the SQL as text literals.
            command.CommandText = $"""
                DROP TABLE consultations;
                INSERT INTO domain_patients(id, patient_number, first_name, last_name, created_at_utc)
                VALUES ('{patientId}', 'PAT-9', 'Anne Marie', 'Dupont', '2024-01-01T00:00:00.0000000Z');
                INSERT INTO domain_consultations(id, patient_id, practitioner_id, consultation_date_utc, clinical_notes, diagnosis)
                VALUES ('{Guid.NewGuid()}', '{patientId}', '{Guid.NewGuid()}', '2024-03-05T09:30:00.0000000Z', 'Fièvre', 'Grippe');
                """;
            await command.ExecuteNonQueryAsync();
            // Without a legacy consultations table the patient is still exported.
            await LegacyDomainDataMigration.ImportAsync(connection);
        }
        // The domain-only patient now has a row in the legacy patients table.
        Assert.Equal(1L, await ScalarAsync("SELECT COUNT(*) FROM patients"));

        // The second initialisation syncs legacy rows back; the checks show the first name stays
        // "Anne Marie" rather than being re-split at the first space, and the consultation keeps
        // its notes and diagnosis.
        await _db.Factory.InitializeAsync();
        var patient = (await new SqlitePatientRepository(_db.Factory).GetByIdAsync(patientId))!;
        Assert.Equal(("Anne Marie", "Dupont"), (patient.FirstName, patient.LastName));
        var consultation = Assert.Single(await new SqliteConsultationRepository(_db.Factory).GetForPatientAsync(patientId));
        Assert.Equal(("Fièvre", "Grippe"), (consultation.ClinicalNotes, consultation.Diagnosis));
    }
}
