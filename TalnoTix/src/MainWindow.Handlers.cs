/*
 * Window handlers for consultations, appointments and medicine stock. Each button handler runs its
 * work through SafeRunAsync. The workers check input first and return after an error SetStatus
 * call. A successful write is followed by an audit entry, a list reload and a success status.
 * Stock loading runs in a fixed order: medicine choices, then the medicine and movement lists,
 * then the batches of whichever medicine ends up selected.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalnoTix.src.Domain.Entities;

namespace TalnoTix;

public partial class MainWindow : Window
{
    private async Task LoadConsultationChoicesAsync()
    {
        var patients = await _patientRepository.SearchAsync("");
        this.patients.ItemsSource = patients.Select(p => new DomainPatientRow(p)).ToList();
    }

    private async Task LoadConsultationsAsync()
    {
        var patients = await _patientRepository.SearchAsync("");
        // Maps patient Id to full name so each consultation row can show a name without a lookup
        // per row; ToDictionary throws if two patients share an Id.
        var names = patients.ToDictionary(p => p.Id, p => p.FullName);
        var consultations = await _consultationRepository.GetAllAsync();
        consultationList.ItemsSource = consultations.Select(c =>
        {
            // A consultation whose PatientId is not among the loaded patients gets a placeholder
            // label instead of failing the whole list.
            var patient = names.TryGetValue(c.PatientId, out var name) ? name : "Patient introuvable";
            // Blank parts are dropped, so notes "Toux" with an empty diagnosis give just "Toux",
            // with no dangling separator.
            var summary = string.Join(" — ", new[] { c.ClinicalNotes, c.Diagnosis }.Where(v => !string.IsNullOrWhiteSpace(v)));
            // Shows only the first eight characters of the Id in "N" format, and converts the
            // stored UTC time back to local time for display.
            return $"#{c.Id.ToString("N")[..8]} · {patient} · {c.ConsultationDateUtc.ToLocalTime():yyyy-MM-dd HH:mm} · {c.PractitionerName} — {summary}";
        }).ToList();
    }
    /// <summary>
    /// Event handlers must be async void, so each one awaits SafeRunAsync with the real
    /// task-returning worker.
    /// </summary>
    private async void OnRecordConsultation(object? sender, RoutedEventArgs e) => await SafeRunAsync(RecordConsultationAsync);
    private async Task RecordConsultationAsync()
    {
        if (patients.SelectedItem is not DomainPatientRow selected || string.IsNullOrWhiteSpace(date.Text))
        { SetStatus("Sélectionnez un patient et indiquez la date.", true); return; }
        // Only these exact layouts are accepted, in the invariant culture, so "2024-03-05 9:30"
        // matches the second pattern and "05/03/2024 09:30" is rejected.
        if (!DateTime.TryParseExact(date.Text.Trim(), new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var scheduled))
        { SetStatus("Date invalide. Format attendu : AAAA-MM-JJ HH:MM.", true); return; }
        if (string.IsNullOrWhiteSpace(clinician.Text) || string.IsNullOrWhiteSpace(summary.Text))
        { SetStatus("Le professionnel de santé et le résumé sont obligatoires.", true); return; }
        // The session check comes after field validation, so form errors are reported even with no
        // user loaded.
        if (_currentUser is null) { SetStatus("La session utilisateur a expiré. Reconnectez-vous.", true); return; }
        // The parsed time is taken as local time and stored as UTC. LoadConsultationsAsync
        // reverses this with ToLocalTime. Diagnosis is not set here.
        await _consultationRepository.AddAsync(new Consultation
        {
            PatientId = selected.Patient.Id,
            PractitionerId = _currentUser.Id,
            PractitionerName = clinician.Text.Trim(),
            ConsultationDateUtc = DateTime.SpecifyKind(scheduled, DateTimeKind.Local).ToUniversalTime(),
            ClinicalNotes = summary.Text.Trim()
        });
        await _database.WriteAuditAsync("CONSULTATION_CREATED", "consultation", _currentUser.Username);
        // Clears the selection and text fields only after the save and audit succeeded, so a
        // failure leaves the form intact for another try.
        patients.SelectedItem = null; date.Text = clinician.Text = summary.Text = "";
        await LoadConsultationsAsync(); SetStatus("Consultation enregistrée.", false);
    }
}
public partial class MainWindow
{
    private async void OnCreateAppointment(object? sender, RoutedEventArgs e) => await SafeRunAsync(CreateAppointmentAsync);
    private async void OnUpdateAppointment(object? sender, RoutedEventArgs e) => await SafeRunAsync(UpdateAppointmentAsync);
    private async Task UpdateAppointmentAsync()
    {
        if (selectedId is null) { SetStatus("Sélectionnez un rendez-vous dans la liste avant de le modifier.", true); return; }
        // On failure TryReadAppointment returns false and this method stops without setting a
        // status of its own.
        if (!TryReadAppointment(out var selected, out var scheduled)) return;
        // The edited appointment's own id is passed along with patient and time to the conflict
        // check.
        if (await _appointmentRepository.HasConflictAsync(selected.Patient.Id, scheduled, selectedId))
        { SetStatus("Un autre rendez-vous actif existe déjà pour ce patient à cette date et heure.", true); return; }
        var appointment = new Appointment
        {
            Id = selectedId.Value, PatientId = selected.Patient.Id, PatientName = selected.Patient.FullName,
            ScheduledAt = scheduled, DoctorName = doctor.Text?.Trim() ?? "",
            ChiefComplaint = chiefComplaint.Text?.Trim() ?? "",
            TriageNotes = triage.Text?.Trim() ?? "", Vitals = vitals.Text?.Trim() ?? "",
            Reason = reason.Text?.Trim() ?? "", Status = status.SelectedItem as string ?? "Planifié"
        };
        await _appointmentRepository.UpdateAsync(appointment);
        // Unlike consultation recording, no session check is made here, so the audit username may
        // be null.
        await _database.WriteAuditAsync("APPOINTMENT_UPDATED", "appointment", _currentUser?.Username);
        await LoadAppointmentsAsync(); SetStatus("Rendez-vous modifié.", false);
    }
    private async void OnCancelAppointment(object? sender, RoutedEventArgs e) => await SafeRunAsync(CancelAppointmentAsync);
    private async Task CancelAppointmentAsync()
    {
        if (selectedId is null) { SetStatus("Sélectionnez un rendez-vous à annuler.", true); return; }
        await _appointmentRepository.CancelAsync(selectedId.Value);
        await _database.WriteAuditAsync("APPOINTMENT_CANCELLED", "appointment", _currentUser?.Username);
        await LoadAppointmentsAsync(); SetStatus("Rendez-vous annulé. Il reste dans l'historique.", false);
    }
}
public partial class MainWindow
{
    /// <summary>
    /// When keepSelected is given, that medicine is reselected by Id, and an Id not in the list
    /// leaves the selection null. Otherwise the first entry is picked only if nothing is selected
    /// yet.
    /// </summary>
    private async Task LoadStockAsync(long? keepSelected = null)
    {
        var choices = await _database.GetMedicineChoicesAsync();
        medicines.ItemsSource = choices;
        if (keepSelected is not null) medicines.SelectedItem = choices.FirstOrDefault(c => c.Id == keepSelected.Value);
        else if (choices.Count > 0 && medicines.SelectedItem is null) medicines.SelectedIndex = 0;
        await LoadMedicinesAsync();
        // Runs last so the batch list follows whatever selection the steps above left.
        await LoadSelectedMedicineBatchesAsync();
    }

    private async Task LoadMedicinesAsync()
    {
        // The subqueries count all batches and the expired batches that still hold stock. $today
        // is a yyyy-MM-dd string, which sorts like the date it names when compared as text.
        list.ItemsSource = await _database.GetRowsAsync("""
            SELECT m.name, m.quantity, m.unit, m.unit_price, m.min_quantity,
                   (SELECT COUNT(*) FROM medicine_batches b WHERE b.medicine_id=m.id),
                   (SELECT COUNT(*) FROM medicine_batches b WHERE b.medicine_id=m.id
                     AND b.expiry_date IS NOT NULL AND b.expiry_date < $today AND b.quantity > 0)
            FROM medicines m ORDER BY m.name
            """, r => $"{r.GetString(0)} · stock {r.GetInt32(1)} {r.GetString(2)} · prix {r.GetDecimal(3):0.00} · seuil {r.GetInt32(4)} · lots {r.GetInt32(5)} · lots périmés {r.GetInt32(6)}",
            ("$today", DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        movementList.ItemsSource = await _database.GetStockMovementRowsAsync();
    }

    private async Task LoadSelectedMedicineBatchesAsync()
    {
        // With no medicine selected the batch list is emptied rather than left showing another
        // medicine's batches.
        if (medicines.SelectedItem is not MedicineChoice medicine)
        {
            batches.ItemsSource = Array.Empty<MedicineBatchChoice>();
            return;
        }
        var choices = await _database.GetBatchChoicesAsync(medicine.Id);
        batches.ItemsSource = choices;
        // The first batch is preselected so a withdrawal has a default lot.
        if (choices.Count > 0) batches.SelectedIndex = 0;
    }

    private async void OnMedicineSelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        await SafeRunAsync(LoadSelectedMedicineBatchesAsync);

    private void OnMovementKindChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Receipts show the batch-creation fields. Every other operation instead picks an existing
        // batch.
        var receipt = (operation.SelectedItem as string) == "Entrée de stock";
        batchNumber.IsVisible = supplier.IsVisible = unitCost.IsVisible = expiry.IsVisible = receipt;
        batches.IsVisible = !receipt;
    }

    private async void OnRecordStockMovement(object? sender, RoutedEventArgs e) =>
        await SafeRunAsync(RecordStockMovementAsync);
}
