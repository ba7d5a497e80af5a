using Avalonia.Controls;

namespace TalnoTix;

public partial class MainWindow
{
    /// <summary>
    /// Labels for the payment methods; a payment's method is stored as the label text (the tests
    /// record "Espèces" and "Carte"), so renaming a label changes what new payments store.
    /// </summary>
    private static readonly string[] PaymentMethods = { "Espèces", "Carte", "Virement", "Mobile money" };

    // The consultation page's controls, read by the window-level consultation handlers.
    private ComboBox patients = null!;
    private TextBox date = null!, clinician = null!, summary = null!;
    private ListBox consultationList = null!;

    // The pharmacy page's controls, shared with its MedicineFormState.
    private ComboBox medicines = null!, batches = null!, operation = null!;
    private ListBox list = null!, movementList = null!;
    private TextBox batchNumber = null!, supplier = null!, unitCost = null!, expiry = null!;
    private MedicineFormState _medicineForm = null!;

    // The window-level appointment handlers work on the open page's AppointmentsPanel, so both
    // read one selection and one set of controls.
    private AppointmentsPanel _appointments = null!;
    /// <summary>
    /// These forward to whatever AppointmentsPanel is in _appointments at the time of each read, so
    /// they follow a page switch; reading them before the field is assigned throws
    /// NullReferenceException.
    /// </summary>
    private long? selectedId => _appointments.selectedId;
    private TextBox reason => _appointments.reason;
    private ComboBox status => _appointments.status;
    private TextBox doctor => _appointments.doctor;
    private TextBox chiefComplaint => _appointments.chiefComplaint;
    private TextBox triage => _appointments.triage;
    private TextBox vitals => _appointments.vitals;

    /// <summary>
    /// When this returns false, selected may be null despite its type; callers must only use it
    /// after a true result.
    /// </summary>
    private bool TryReadAppointment(out DomainPatientRow selected, out DateTime scheduled)
    {
        var read = _appointments.TryGetAppointmentInput(out var row, out scheduled);
        // The null-forgiving operator only silences the compiler: a failed read still passes a
        // null row through.
        selected = row!;
        return read;
    }

    private Task CreateAppointmentAsync() => _appointments.AddAppointment();

    private Task LoadAppointmentsAsync() => _appointments.LoadAppointments();

    private Task RecordStockMovementAsync() => _medicineForm.RecordStockMovementAsync();

    /// <summary>
    /// A card with the heading, the form and the list; the list's first load runs in the
    /// background through SafeRunAsync.
    /// </summary>
    private Border Panel(string title, ListBox list, Control form, Func<Task> refresh)
    {
        // The task is discarded, so the card comes back before the first load finishes. refresh
        // runs up to its first await before the card exists, so it must only touch controls that
        // were already created.
        _ = SafeRunAsync(refresh);
        return Card(new StackPanel { Spacing = 12, Children = { Heading(title), form, list } });
    }

    private sealed partial class UsersPanel
    {
        public MainWindow owner = null!;
        public TextBox username = null!;
        public TextBox password = null!;
        public ComboBox role = null!;
        public ListBox list = null!;

        internal async Task LoadUsers()
        {
            var users = await owner._users.GetAllAsync();
            // Only the active or deactivated label goes through UiText.T; usernames and roles are
            // shown as stored.
            list.ItemsSource = users.Select(u => $"{u.Username} · {u.Role} · {UiText.T(u.IsActive ? "Actif" : "Désactivé")}").ToList();
        }
    }

    private sealed partial class AppointmentsPanel
    {
        public TextBox doctor = null!;
        public TextBox chiefComplaint = null!;
        public TextBox triage = null!;
        public TextBox vitals = null!;
    }

    private sealed partial class MedicineFormState
    {
        public MainWindow window = null!;
        public TextBox name = null!, quantity = null!, threshold = null!, unit = null!, price = null!;
        public ComboBox medicines = null!, operation = null!, batches = null!;
        public TextBox batchNumber = null!, expiry = null!, supplier = null!, movementQuantity = null!, unitCost = null!, note = null!;

        /// <summary>
        /// Medicine lists are reloaded by the window, so the form holds no copy of its own to keep
        /// in step.
        /// </summary>
        private Task RefreshMedicinesAsync(long? medicineId) => window.LoadStockAsync(medicineId);
    }
}
