/*
 * Tests the patient, consultation and appointment repositories on one temp database: trimming,
 * search, validation, ordering and appointment conflicts. Several tests call InitializeAsync after
 * writing, which runs the legacy sync again, to show that data written through the repositories
 * comes through that pass unchanged. AddPatientAsync gives every patient the number "PAT-" plus
 * the first name and the notes "Allergie".
 */
using TalnoTix.src.Domain.Entities;
using TalnoTix.src.Infrastructure.Repositories;

namespace TalnoTix.Tests;

public sealed class RepositoryTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private readonly SqlitePatientRepository _patients;
    private readonly SqliteConsultationRepository _consultations;
    private readonly SqliteAppointmentRepository _appointments;

    public RepositoryTests()
    {
        _patients = new SqlitePatientRepository(_db.Factory);
        _consultations = new SqliteConsultationRepository(_db.Factory);
        _appointments = new SqliteAppointmentRepository(_db.Factory);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// AddAsync sets Id on the passed object, so the returned patient can be used as a foreign key
    /// at once.
    /// </summary>
    private async Task<Patient> AddPatientAsync(string first, string last, string? phone = null)
    {
        var patient = new Patient { PatientNumber = "PAT-" + first, FirstName = first, LastName = last, PhoneNumber = phone, Notes = "Allergie" };
        await _patients.AddAsync(patient);
        return patient;
    }

    [Fact]
    public async Task A_patient_edit_with_notes_survives_the_next_legacy_sync()
    {
        var patient = await AddPatientAsync("Awa", "Diallo Ndiaye", "770000000");
        Assert.NotEqual(Guid.Empty, patient.Id);

        // The spaces around the phone number are trimmed on write, as the stored "780000000"
        // shows.
        patient.PhoneNumber = " 780000000 ";
        patient.Notes = "Mutuelle changée";
        patient.DateOfBirth = new DateOnly(1985, 4, 17);
        await _patients.UpdateAsync(patient);
        // Runs the legacy sync after the update; the read-back shows phone, notes and birth date
        // still hold the updated values.
        await _db.Factory.InitializeAsync();

        var stored = (await _patients.GetByIdAsync(patient.Id))!;
        // FullName is the first and last names joined by one space.
        Assert.Equal(("Awa Diallo Ndiaye", "780000000", "Mutuelle changée", new DateOnly(1985, 4, 17)),
            (stored.FullName, stored.PhoneNumber, stored.Notes, stored.DateOfBirth));
        // An unknown id yields null, not an exception.
        Assert.Null(await _patients.GetByIdAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Patient_search_matches_name_or_phone_in_any_case_and_an_empty_query_returns_all()
    {
        await AddPatientAsync("Élodie", "Martin", "0612345678");
        await AddPatientAsync("Awa", "Diallo", "770000000");

        // "élodie mar" finds "Élodie Martin" despite the case of the accented letter and across
        // first and last name; "7700" matches by phone.
        Assert.Equal("Élodie Martin", Assert.Single(await _patients.SearchAsync("élodie mar")).FullName);
        Assert.Equal("Awa Diallo", Assert.Single(await _patients.SearchAsync("7700")).FullName);
        // A whitespace-only query counts as empty and returns every patient.
        Assert.Equal(2, (await _patients.SearchAsync(" ")).Count);
        Assert.Empty(await _patients.SearchAsync("Dupont"));
    }

    [Fact]
    public async Task Patient_writes_run_the_validator()
    {
        // A birth date of tomorrow and a blank first name both fail validation, and the final
        // search shows neither write left a row.
        var unborn = new Patient { PatientNumber = "PAT-1", FirstName = "Futur", DateOfBirth = DateOnly.FromDateTime(DateTime.Today).AddDays(1) };
        var unnamed = new Patient { PatientNumber = "PAT-2", FirstName = "  " };

        await Assert.ThrowsAsync<ArgumentException>(() => _patients.AddAsync(unborn));
        await Assert.ThrowsAsync<ArgumentException>(() => _patients.AddAsync(unnamed));
        Assert.Empty(await _patients.SearchAsync(""));
    }

    [Fact]
    public async Task Consultations_come_back_newest_first_with_the_typed_practitioner_name()
    {
        var awa = await AddPatientAsync("Awa", "Diallo");
        var bob = await AddPatientAsync("Bob", "Sarr");
        var practitioner = Guid.NewGuid();
        // Awa's consultation is two days old and Bob's one hour old, so newest-first puts "Dr Sow"
        // ahead of "Dr Martin"; " Dr Martin " is stored trimmed.
        await _consultations.AddAsync(new Consultation { PatientId = awa.Id, PractitionerId = practitioner, PractitionerName = " Dr Martin ", ConsultationDateUtc = DateTime.UtcNow.AddDays(-2), ClinicalNotes = "Fièvre" });
        await _consultations.AddAsync(new Consultation { PatientId = bob.Id, PractitionerId = practitioner, PractitionerName = "Dr Sow", ConsultationDateUtc = DateTime.UtcNow.AddHours(-1), ClinicalNotes = "Toux" });
        await _db.Factory.InitializeAsync();

        var all = await _consultations.GetAllAsync();
        Assert.Equal(["Dr Sow", "Dr Martin"], all.Select(c => c.PractitionerName));
        // Dates are read back with DateTimeKind.Utc.
        Assert.Equal(DateTimeKind.Utc, all[0].ConsultationDateUtc.Kind);
        var awas = Assert.Single(await _consultations.GetForPatientAsync(awa.Id));
        Assert.Equal(("Fièvre", practitioner), (awas.ClinicalNotes, awas.PractitionerId));
    }

    [Fact]
    public async Task Consultation_writes_run_the_validator()
    {
        var awa = await AddPatientAsync("Awa", "Diallo");
        // Varies only the date and the practitioner name, so each refused call differs from a
        // valid consultation in one field.
        Consultation Make(DateTime date, string? name) => new() { PatientId = awa.Id, PractitionerId = Guid.NewGuid(), PractitionerName = name, ConsultationDateUtc = date, ClinicalNotes = "Fièvre" };

        await Assert.ThrowsAsync<ArgumentException>(() => _consultations.AddAsync(Make(DateTime.UtcNow.AddDays(1), "Dr Martin")));
        await Assert.ThrowsAsync<ArgumentException>(() => _consultations.AddAsync(Make(DateTime.UtcNow, " ")));
        // An unknown patient id is refused with KeyNotFoundException, a different type from the
        // validation errors.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _consultations.AddAsync(new Consultation { PatientId = Guid.NewGuid(), PractitionerId = Guid.NewGuid(), PractitionerName = "Dr Martin", ConsultationDateUtc = DateTime.UtcNow, ClinicalNotes = "x" }));
        Assert.Empty(await _consultations.GetAllAsync());
    }

    [Fact]
    public async Task An_appointment_keeps_its_wall_clock_time_and_the_four_fields_set_by_an_update()
    {
        var awa = await AddPatientAsync("Awa", "Diallo");
        // ScheduledAt has no kind set and comes back with the same wall-clock value, whereas
        // consultation dates come back as UTC.
        var appointment = new Appointment { PatientId = awa.Id, ScheduledAt = new DateTime(2030, 5, 3, 9, 30, 0), Reason = " Contrôle " };
        await _appointments.AddAsync(appointment);
        // Appointments get an integer id on insert, unlike patients' Guid.
        Assert.True(appointment.Id > 0);

        appointment.Status = "Arrivé";
        appointment.DoctorName = "Dr Sow";
        appointment.ChiefComplaint = "Douleur";
        appointment.TriageNotes = "Priorité 2";
        appointment.Vitals = "TA 12/8";
        // The read-back shows status, doctor, complaint, triage notes and vitals all persisted,
        // the reason trimmed, and PatientName taken from the patient row.
        await _appointments.UpdateAsync(appointment);

        var stored = Assert.Single(await _appointments.GetAllAsync());
        Assert.Equal((awa.Id, new DateTime(2030, 5, 3, 9, 30, 0), "Awa Diallo", "Contrôle", "Arrivé"),
            (stored.PatientId!.Value, stored.ScheduledAt, stored.PatientName, stored.Reason, stored.Status));
        Assert.Equal(("Dr Sow", "Douleur", "Priorité 2", "TA 12/8"), (stored.DoctorName, stored.ChiefComplaint, stored.TriageNotes, stored.Vitals));
    }

    [Fact]
    public async Task Appointment_conflicts_are_same_patient_same_minute_and_not_cancelled()
    {
        var awa = await AddPatientAsync("Awa", "Diallo");
        var bob = await AddPatientAsync("Bob", "Sarr");
        var at = new DateTime(2030, 5, 3, 9, 30, 0);
        var appointment = new Appointment { PatientId = awa.Id, ScheduledAt = at };
        await _appointments.AddAsync(appointment);

        // Conflicts are compared to the minute: 9:30:20 clashes with 9:30:00 while 9:31 does not.
        // Passing the appointment's own id excludes it, so an edit does not clash with itself, and
        // another patient at the same time is free.
        Assert.True(await _appointments.HasConflictAsync(awa.Id, at.AddSeconds(20)));
        Assert.False(await _appointments.HasConflictAsync(awa.Id, at, appointment.Id));
        Assert.False(await _appointments.HasConflictAsync(awa.Id, at.AddMinutes(1)));
        Assert.False(await _appointments.HasConflictAsync(bob.Id, at));

        // Cancelling keeps the row with status "Annulé" and stops it counting as a conflict; an
        // unknown id throws KeyNotFoundException.
        await _appointments.CancelAsync(appointment.Id);
        Assert.False(await _appointments.HasConflictAsync(awa.Id, at));
        Assert.Equal("Annulé", Assert.Single(await _appointments.GetAllAsync()).Status);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _appointments.CancelAsync(appointment.Id + 1));
    }

    [Fact]
    public async Task Appointment_writes_run_the_validator()
    {
        var awa = await AddPatientAsync("Awa", "Diallo");
        var at = new DateTime(2030, 5, 3, 9, 30, 0);

        // Updating an appointment never added is refused, a lower-case "planifié" status is not
        // accepted, and an empty patient Guid is a validation error while an unknown one is
        // KeyNotFoundException.
        await Assert.ThrowsAsync<ArgumentException>(() => _appointments.UpdateAsync(new Appointment { PatientId = awa.Id, ScheduledAt = at }));
        await Assert.ThrowsAsync<ArgumentException>(() => _appointments.AddAsync(new Appointment { PatientId = awa.Id, ScheduledAt = at, Status = "planifié" }));
        await Assert.ThrowsAsync<ArgumentException>(() => _appointments.AddAsync(new Appointment { PatientId = Guid.Empty, ScheduledAt = at }));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _appointments.AddAsync(new Appointment { PatientId = Guid.NewGuid(), ScheduledAt = at }));
        Assert.Empty(await _appointments.GetAllAsync());
    }
}
