using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TalnoTix.src.Infrastructure.Persistence;
using System.Globalization;

namespace TalnoTix;

public partial class MainWindow : Window
{
    private async Task ShowUsersAsync()
    {
        // Access is checked before any database work; a refused role sees only the message page.
        if (!CanAccess("Utilisateurs")) { BeginPage("Accès refusé", "Seul un administrateur peut gérer les comptes utilisateurs."); return; }
        BeginPage("Utilisateurs", "Création de comptes et attribution de rôles. Utilisez des comptes nominatifs et des mots de passe uniques.");
        // The connection factory is initialised before the list is first loaded below.
        await _connectionFactory.InitializeAsync();
        var username = Field("Nom d'utilisateur");
        var password = new TextBox { Watermark = UiText.T("Mot de passe (12 caractères minimum)"), PasswordChar = '●', MinWidth = 260, Padding = new Thickness(10) };
        var role = new ComboBox { MinWidth = 260, ItemsSource = new[] { "Doctor", "Nurse", "Receptionist", "Pharmacist", "Billing" }, SelectedIndex = 0 };
        var list = new ListBox { MinHeight = 200 };
        var create = ActionButton("Créer le compte", true);
        create.Click += async (_, _) => {
            // The fields are cleared and the list reloaded only after CreateAsync succeeds; if no
            // role is selected, the account is created as "Receptionist".
            try { await UserService.CreateAsync(username.Text ?? "", password.Text ?? "", role.SelectedItem?.ToString() ?? "Receptionist"); username.Text = password.Text = ""; ShowNotice("Compte utilisateur créé", "Action d’administration consignée."); await LoadUsersAsync(list); }
            catch (Exception ex) { ShowNotice("Création impossible", ex.Message); }
        };
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Créer un compte utilisateur"), username, password, role, create, new TextBlock { Text = UiText.T("Le mot de passe doit contenir au moins 12 caractères. Les comptes sont créés actifs."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#4B5563") } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Comptes enregistrés"), list } }));
        await LoadUsersAsync(list);
    }

    private async Task ShowDashboardAsync()
    {
        if (!CanAccess("Tableau de bord")) { BeginPage("Accès refusé", "Veuillez vous connecter."); return; }
        BeginPage("Tableau de bord", "Vue d’ensemble — les données affichées proviennent de la base locale.");
        // The database is initialised before reading counts; each key used below must be present
        // in the returned dictionary, or the lookup throws.
        await _database.InitializeAsync();
        var counts = await _database.GetCountsAsync();
        // This gives a three-by-two grid that holds exactly the six metric cards added below.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnSpacing = 12, RowSpacing = 12 };
        AddMetric(grid, "Patients", counts["patients"], 0, 0); AddMetric(grid, "Consultations", counts["consultations"], 1, 0); AddMetric(grid, "Rendez-vous", counts["appointments"], 2, 0);
        AddMetric(grid, "Médicaments", counts["medicines"], 0, 1); AddMetric(grid, "Factures", counts["invoices"], 1, 1); AddMetric(grid, "Alertes stock", counts["low_stock"], 2, 1);
        _content.Children.Add(Card(new StackPanel { Spacing = 8, Children = { new TextBlock { Text = UiText.T("Bienvenue sur TalnoTix"), FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Brush("#17220F") }, new TextBlock { Text = UiText.T("Gérez les informations administratives de votre établissement depuis une interface simple."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#374151") }, new Border { Background = Brush("#FFF7D6"), CornerRadius = new CornerRadius(7), Padding = new Thickness(10), Child = new TextBlock { Text = UiText.T("Important : prototype non certifié. N’y saisissez pas de données médicales réelles avant validation de la sécurité et des sauvegardes."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#5B4300") } } } }));
        _content.Children.Add(grid);
    }

    /// <summary>
    /// Places one metric card in the given grid cell; the title is shown in upper case using the
    /// invariant culture.
    /// </summary>
    private void AddMetric(Grid grid, string title, long value, int column, int row)
    {
        var card = Card(new StackPanel { Spacing = 8, Children = { new TextBlock { Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brush("#6B7280") }, new TextBlock { Text = value.ToString(), FontSize = 30, FontWeight = FontWeight.Bold, Foreground = Brush("#171717") } } });
        Grid.SetColumn(card, column); Grid.SetRow(card, row); grid.Children.Add(card);
    }

    private async Task ShowPatientsAsync()
    {
        if (!CanAccess("Patients")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer les patients."); return; }
        BeginPage("Patients", "Créer, rechercher et modifier les dossiers administratifs de démonstration.");
        var name = Field("Nom complet *"); var phone = Field("Téléphone"); var birth = Field("Date de naissance (AAAA-MM-JJ)"); var gender = Field("Sexe (optionnel)"); var notes = Field("Notes administratives (optionnel)"); var search = Field("Rechercher par nom ou téléphone");
        Guid? selectedId = null;
        string selectedNumber = "";
        var list = new ListBox { MinHeight = 220 };
        // Picking a row copies its fields into the form; selectedId then switches the save button
        // from create to update.
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is PatientListItem item) { selectedId = item.Id; selectedNumber = item.RecordNumber; name.Text = item.FullName; phone.Text = item.Phone ?? ""; birth.Text = item.DateOfBirth?.ToString("yyyy-MM-dd") ?? ""; gender.Text = item.Gender ?? ""; notes.Text = item.Notes ?? ""; } };
        // Each keystroke starts a reload that is not awaited, so several loads can overlap; the
        // getter and setter delegates let the loader read and reset the selection held in this
        // method's locals.
        search.TextChanged += (_, _) => _ = LoadPatientsAsync(list, search.Text ?? "", name, phone, birth, gender, notes, () => selectedId, v => selectedId = v, () => selectedNumber, v => selectedNumber = v);
        var save = ActionButton("Enregistrer le patient", true);
        save.Click += async (_, _) => {
            try {
                // An empty or blank birth date is stored as null rather than rejected; any other
                // text must parse with the invariant culture, e.g. "1990-04-17", or the catch
                // below shows the parse error.
                var dob = string.IsNullOrWhiteSpace(birth.Text) ? (DateOnly?)null : DateOnly.Parse(birth.Text!, CultureInfo.InvariantCulture);
                // A null selectedId means a new patient; otherwise the record number read from the
                // selected row is passed back with the update.
                if (selectedId is null) await PatientService.CreateAsync(name.Text ?? "", phone.Text, dob, gender.Text, notes.Text);
                else await PatientService.UpdateAsync(selectedId.Value, selectedNumber, name.Text ?? "", phone.Text, dob, gender.Text, notes.Text);
                // After saving, the list is reloaded with no-op selection callbacks, so selectedId
                // keeps its value and a second save updates the same record instead of creating a
                // new one.
                ShowNotice("Patient enregistré", "Les informations ont été enregistrées localement."); await LoadPatientsAsync(list, search.Text ?? "", name, phone, birth, gender, notes, () => null, _ => { }, () => "", _ => { });
            } catch (Exception ex) { ShowNotice("Action impossible", ex.Message); }
        };
        // Clearing resets both selection locals, so the next save creates a patient, and the
        // reload ignores the current search text.
        var clear = ActionButton("Nouveau / Effacer", false); clear.Click += async (_, _) => { selectedId = null; selectedNumber = ""; name.Text = phone.Text = birth.Text = gender.Text = notes.Text = ""; await LoadPatientsAsync(list, "", name, phone, birth, gender, notes, () => null, _ => { }, () => "", _ => { }); };
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Fiche patient"), name, phone, birth, gender, notes, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, clear } } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Dossiers enregistrés"), search, list } }));
        await LoadPatientsAsync(list, "", name, phone, birth, gender, notes, () => null, _ => { }, () => "", _ => { });
    }

    private async Task ShowAppointmentsAsync()
    {
        if (!CanAccess("Rendez-vous")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer les rendez-vous."); return; }
        BeginPage("Rendez-vous", "Planification, modification, suivi du statut et annulation des rendez-vous.");
        var patients = new ComboBox { MinWidth = 260, PlaceholderText = "Sélectionner un patient" };
        // The patient picker is filled once when the page opens, so patients created later appear
        // only when the page is opened again.
        await RefreshPatientPickerAsync(patients);
        var date = Field("Date et heure (AAAA-MM-JJ HH:MM)"); var reason = Field("Motif du rendez-vous (250 caractères maximum)");
        var status = new ComboBox { MinWidth = 260, ItemsSource = new[] { "Planifié", "Confirmé", "Arrivé", "Terminé", "Annulé" }, SelectedIndex = 0 };
        var list = new ListBox { MinHeight = 240 };
        long? selectedId = null;
        // Selecting the ComboBox by the patient name string only matches if the picker items equal
        // that string; stored times are UTC and are converted to local time for editing.
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is AppointmentListItem item) { selectedId = item.Id; patients.SelectedItem = item.PatientName; date.Text = item.AppointmentAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"); reason.Text = item.Reason ?? ""; status.SelectedItem = AppointmentService.StatusLabel(item.Status); } };
        var create = ActionButton("Ajouter le rendez-vous", true);
        // The picker selection is read first from SelectedItem, then from SelectedValue; with no
        // patient chosen, Guid.Empty and a null name are passed on to the service.
        create.Click += async (_, _) => { try { var when = DateTime.Parse(date.Text ?? "", CultureInfo.InvariantCulture); var selection = patients.SelectedItem as PatientPickerItem ?? patients.SelectedValue as PatientPickerItem; await AppointmentService.CreateAsync(selection?.Id ?? Guid.Empty, selection?.DisplayName, when, reason.Text); ShowNotice("Rendez-vous enregistré", "Le rendez-vous a été ajouté au planning."); await LoadAppointmentsAsync(list); } catch (Exception ex) { ShowNotice("Rendez-vous impossible", ex.Message); } };
        var update = ActionButton("Enregistrer les modifications", false);
        // An update needs a selected appointment; the status label shown in the ComboBox is
        // converted to its storage value, falling back to "Planifié" when nothing is selected.
        update.Click += async (_, _) => { try { if (selectedId is null) throw new InvalidOperationException("Sélectionnez un rendez-vous à modifier."); var when = DateTime.Parse(date.Text ?? "", CultureInfo.InvariantCulture); var selection = patients.SelectedItem as PatientPickerItem ?? patients.SelectedValue as PatientPickerItem; await AppointmentService.UpdateAsync(selectedId.Value, selection?.Id ?? Guid.Empty, selection?.DisplayName, when, reason.Text, AppointmentService.ToStorageStatus(status.SelectedItem?.ToString() ?? "Planifié")); ShowNotice("Rendez-vous modifié", "Les informations ont été mises à jour."); await LoadAppointmentsAsync(list); } catch (Exception ex) { ShowNotice("Modification impossible", ex.Message); } };
        var cancel = ActionButton("Annuler le rendez-vous", false);
        // The selection is cleared only after CancelAsync succeeds, so a failed cancel leaves the
        // same appointment selected.
        cancel.Click += async (_, _) => { try { if (selectedId is null) throw new InvalidOperationException("Sélectionnez un rendez-vous à annuler."); await AppointmentService.CancelAsync(selectedId.Value); selectedId = null; ShowNotice("Rendez-vous annulé", "Le rendez-vous a été annulé."); await LoadAppointmentsAsync(list); } catch (Exception ex) { ShowNotice("Annulation impossible", ex.Message); } };
        var clear = ActionButton("Nouveau / Effacer", false);
        // Clearing resets the status to the first entry, "Planifié", and reloads the list without
        // changing the patient picker's items.
        clear.Click += async (_, _) => { selectedId = null; patients.SelectedIndex = -1; date.Text = reason.Text = ""; status.SelectedIndex = 0; await LoadAppointmentsAsync(list); };
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Rendez-vous"), patients, date, reason, status, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { create, update } }, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, clear } } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Rendez-vous enregistrés"), list } }));
        await LoadAppointmentsAsync(list);
    }

    private async Task ShowConsultationsAsync()
    {
        if (!CanAccess("Consultations")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer les consultations."); return; }
        BeginPage("Consultations", "Enregistrement administratif des consultations. Les décisions médicales doivent rester sous responsabilité d’un professionnel.");
        var patients = new ComboBox { MinWidth = 260, PlaceholderText = "Sélectionner un patient" }; await RefreshPatientPickerAsync(patients);
        var date = Field("Date et heure (AAAA-MM-JJ HH:MM)"); var clinician = Field("Professionnel de santé"); var summary = Field("Résumé / motif de consultation");
        var list = new ListBox { MinHeight = 220 };
        var create = ActionButton("Enregistrer la consultation", true);
        // Consultations can only be created here; the list is reloaded after each successful save.
        create.Click += async (_, _) => { try { var when = DateTime.Parse(date.Text ?? "", CultureInfo.InvariantCulture); var selection = patients.SelectedItem as PatientPickerItem ?? patients.SelectedValue as PatientPickerItem; await ConsultationService.CreateAsync(selection?.Id ?? Guid.Empty, selection?.DisplayName, when, clinician.Text, summary.Text); ShowNotice("Consultation enregistrée", "La consultation a été ajoutée à l’historique."); await LoadConsultationsAsync(list); } catch (Exception ex) { ShowNotice("Consultation impossible", ex.Message); } };
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Nouvelle consultation"), patients, date, clinician, summary, create } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Historique des consultations"), list } }));
        await LoadConsultationsAsync(list);
    }
}
