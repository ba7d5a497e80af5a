/*
 * Backs the patient and appointment panels of the main window, each holding its own input controls
 * and selection state alongside a reference to the owning window. A panel fills its list from the
 * owner's repositories, copies a selected row into the inputs, and validates and saves those
 * inputs. Each save writes an audit entry through the owner's database, clears the inputs and
 * selection, reloads the list and sets a status message. The patient panel's selectedId decides
 * whether a save updates or inserts, while AddAppointment always inserts a new appointment.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalnoTix.src.Domain.Entities;
using TalnoTix.src.Domain.Validation;

namespace TalnoTix;

public partial class MainWindow
{
    private sealed class PatientsPanel
    {
        public MainWindow owner = null!;
        public TextBox search = null!;
        public ListBox list = null!;
        /// <summary>
        /// Set from the selected row; null means the form describes a new patient, which makes
        /// SavePatient insert instead of update.
        /// </summary>
        public Guid? selectedId;
        /// <summary>
        /// Kept so an update preserves the existing patient number; an empty value makes
        /// SavePatient generate a new one.
        /// </summary>
        public string selectedNumber = null!;
        public TextBox name = null!;
        public TextBox phone = null!;
        public TextBox birth = null!;
        public TextBox gender = null!;
        public TextBox notes = null!;

        internal async Task LoadPatients()
        {
            // A null search box is sent to the repository as an empty query.
            var results = await owner._patientRepository.SearchAsync(search.Text ?? "");
            list.ItemsSource = results.Select(p => new DomainPatientRow(p)).ToList();
        }

        internal void SelectPatient(object? sender, SelectionChangedEventArgs e)
        {
            // Also runs when a save or NewPatient clears the selection; SelectedItem is then null
            // and the form is left as it is.
            if (list.SelectedItem is not DomainPatientRow item)
                return;

            var p = item.Patient;
            selectedId = p.Id; selectedNumber = p.PatientNumber;
            name.Text = p.FullName; phone.Text = p.PhoneNumber ?? "";
            // Uses the same invariant yyyy-MM-dd format that SavePatient parses, so an unedited
            // date passes validation on the next save.
            birth.Text = p.DateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            gender.Text = p.Sex ?? ""; notes.Text = p.Notes ?? "";
        }

        /// <summary>
        /// The async void signature comes from the event handler; the load runs through
        /// owner.SafeRunAsync instead of being awaited directly.
        /// </summary>
        internal async void SearchPatients(object? sender, TextChangedEventArgs e) =>
            await owner.SafeRunAsync(LoadPatients);

        internal async void SavePatientClick(object? sender, RoutedEventArgs e) =>
            await owner.SafeRunAsync(SavePatient);

        internal async Task SavePatient()
        {
            if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Trim().Length > PatientValidator.MaxFullNameLength)
            {
                owner.SetStatus("Le nom est obligatoire et ne doit pas dépasser 150 caractères.", true);
                return;
            }

            // A blank phone number is accepted, and only a non-blank value is length-checked after
            // trimming.
            if (!string.IsNullOrWhiteSpace(phone.Text) && phone.Text.Trim().Length > PatientValidator.MaxPhoneLength)
            {
                owner.SetStatus("Le numéro de téléphone ne doit pas dépasser 30 caractères.", true);
                return;
            }

            DateOnly? dateOfBirth = null;
            if (!string.IsNullOrWhiteSpace(birth.Text))
            {
                // Parsing uses the exact format, so a single-digit month or day is rejected; the
                // comparison uses the local date, so today's date itself is accepted.
                if (!DateOnly.TryParseExact(birth.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedBirthDate) ||
                    parsedBirthDate > DateOnly.FromDateTime(DateTime.Today))
                {
                    owner.SetStatus("Date de naissance invalide. Utilisez AAAA-MM-JJ et une date non future.", true);
                    return;
                }

                dateOfBirth = parsedBirthDate;
            }

            // Splits at the first space only: "A B C" gives FirstName "A" and LastName "B C", and
            // a single word leaves LastName empty.
            var parts = name.Text.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // A new patient gets Guid.Empty as its Id. Its number is "PAT-" followed by the first
            // 8 hex digits of a fresh GUID, upper-cased, which gives 12 characters in all.
            var p = new Patient
            {
                Id = selectedId ?? Guid.Empty,
                PatientNumber = string.IsNullOrWhiteSpace(selectedNumber) ? ("PAT-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()) : selectedNumber,
                FirstName = parts[0],
                LastName = parts.Length > 1 ? parts[1] : "",
                PhoneNumber = phone.Text?.Trim(),
                DateOfBirth = dateOfBirth,
                Sex = gender.Text?.Trim(),
                Notes = notes.Text ?? "",
                CreatedAtUtc = DateTime.UtcNow
            };

            // selectedId, not the patient number, decides between update and insert.
            var isUpdate = selectedId.HasValue;
            if (isUpdate)
                await owner._patientRepository.UpdateAsync(p);
            else
                await owner._patientRepository.AddAsync(p);

            // The audit entry records only the action, the entity type and the current username,
            // not which patient changed.
            await owner._database.WriteAuditAsync(isUpdate ? "PATIENT_UPDATED" : "PATIENT_CREATED", "patient", owner._currentUser?.Username);

            // Resetting the selection state makes the next save an insert unless another row is
            // picked.
            selectedId = null; selectedNumber = "";
            name.Text = phone.Text = birth.Text = gender.Text = notes.Text = "";
            list.SelectedItem = null;
            await LoadPatients();
            owner.SetStatus("Patient enregistré dans la base locale.", false);
        }

        internal void NewPatient(object? sender, RoutedEventArgs e)
        {
            selectedId = null; selectedNumber = "";
            name.Text = phone.Text = birth.Text = gender.Text = notes.Text = "";
            list.SelectedItem = null;
        }
    }

    private sealed partial class AppointmentsPanel
    {
        public MainWindow owner = null!;
        public ComboBox patients = null!;
        public ListBox list = null!;
        public long? selectedId;
        public TextBox date = null!;
        public TextBox reason = null!;
        public ComboBox status = null!;

        internal async Task LoadPatients()
        {
            // An empty query fills the patient picker, independent of the patient panel's search
            // text.
            var results = await owner._patientRepository.SearchAsync("");
            patients.ItemsSource = results.Select(p => new DomainPatientRow(p)).ToList();
        }

        internal async Task LoadAppointments()
        {
            var appointments = await owner._appointmentRepository.GetAllAsync();
            list.ItemsSource = appointments.Select(a => new DomainAppointmentRow(a)).ToList();
        }

        internal void SelectAppointment(object? sender, SelectionChangedEventArgs e)
        {
            if (list.SelectedItem is not DomainAppointmentRow row)
                return;

            var appointment = row.Appointment;
            selectedId = appointment.Id;
            date.Text = appointment.ScheduledAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            reason.Text = appointment.Reason;
            status.SelectedItem = appointment.Status;
            doctor.Text = appointment.DoctorName; chiefComplaint.Text = appointment.ChiefComplaint;
            triage.Text = appointment.TriageNotes; vitals.Text = appointment.Vitals;

            // The match is by Id because the picker holds its own row objects. If the picker isn't
            // loaded yet or has no matching patient, FirstOrDefault gives null and the picker ends
            // up with no selection.
            if (appointment.PatientId is { } patientId && patients.ItemsSource is IEnumerable<DomainPatientRow> sourcePatients)
            {
                patients.SelectedItem = sourcePatients.FirstOrDefault(p => p.Patient.Id == patientId);
                return;
            }

            patients.SelectedItem = null;
        }

        /// <summary>
        /// Returns false after setting an error status; the out values are meaningful only when it
        /// returns true.
        /// </summary>
        internal bool TryGetAppointmentInput(out DomainPatientRow? selectedPatient, out DateTime scheduledAt)
        {
            selectedPatient = patients.SelectedItem as DomainPatientRow;
            scheduledAt = default;

            if (selectedPatient is null || string.IsNullOrWhiteSpace(date.Text))
            {
                owner.SetStatus("Sélectionnez un patient et indiquez la date.", true);
                return false;
            }

            // Accepts a two-digit or a single-digit hour, such as 09:30 or 9:30, but the minutes
            // must have two digits.
            if (!DateTime.TryParseExact(date.Text.Trim(), ["yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out scheduledAt))
            {
                owner.SetStatus("Date invalide. Format attendu : AAAA-MM-JJ HH:MM.", true);
                return false;
            }

            // A null or empty reason counts as length zero and is allowed.
            if ((reason.Text?.Trim().Length ?? 0) > AppointmentValidator.MaxReasonLength)
            {
                owner.SetStatus("Le motif ne doit pas dépasser 250 caractères.", true);
                return false;
            }

            // The parsed value is tagged as neither UTC nor local, so it keeps the wall-clock time
            // as typed.
            scheduledAt = DateTime.SpecifyKind(scheduledAt, DateTimeKind.Unspecified);
            return true;
        }

        internal async Task AddAppointment()
        {
            if (!TryGetAppointmentInput(out var selectedPatient, out var scheduled))
                return;

            // selectedPatient is non-null here because TryGetAppointmentInput returns true only
            // after checking it.
            if (await owner._appointmentRepository.HasConflictAsync(selectedPatient!.Patient.Id, scheduled))
            {
                owner.SetStatus("Ce patient possède déjà un rendez-vous actif à cette date et heure.", true);
                return;
            }

            // New appointments always start as "Planifié"; the status combo box is not read here.
            var appointment = new Appointment
            {
                PatientId = selectedPatient.Patient.Id,
                PatientName = selectedPatient.Patient.FullName,
                ScheduledAt = scheduled,
                Reason = reason.Text?.Trim() ?? "",
                Status = "Planifié"
            };

            await owner._appointmentRepository.AddAsync(appointment);
            await owner._database.WriteAuditAsync("APPOINTMENT_CREATED", "appointment", owner._currentUser?.Username);

            selectedId = null;
            patients.SelectedItem = null;
            date.Text = reason.Text = "";
            // Index 0 resets the status picker to its first entry.
            status.SelectedIndex = 0;
            await LoadAppointments();
            owner.SetStatus("Rendez-vous ajouté.", false);
        }

        /// <summary>
        /// Unlike the reset after AddAppointment, this also clears the doctor, complaint, triage
        /// and vitals fields and the list selection.
        /// </summary>
        internal void NewAppointment(object? sender, RoutedEventArgs e)
        {
            selectedId = null;
            patients.SelectedItem = null;
            date.Text = reason.Text = "";
            doctor.Text = chiefComplaint.Text = triage.Text = vitals.Text = "";
            status.SelectedIndex = 0;
            list.SelectedItem = null;
        }
    }
}
