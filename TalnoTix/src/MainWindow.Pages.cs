/*
 * Builds the bodies of the main window's pages for users, the dashboard, patients, appointments
 * and consultations. Each Show method first calls CanAccess with the page name; on refusal it
 * renders a heading and message through BeginPage and returns before touching storage. Otherwise
 * it calls BeginPage, builds the input controls, hands them to a panel object or to window fields,
 * wires events, and appends cards to _content. Each ends by awaiting an initial load, once its
 * cards have been added to the page.
 */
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
        // The denied branch returns immediately, so _connectionFactory is never initialised and no
        // controls are created for a user without access.
        if (!CanAccess("Utilisateurs")) { BeginPage("Accès refusé", "Seul un administrateur peut gérer les comptes utilisateurs."); return; }
        BeginPage("Utilisateurs", "Création de comptes et attribution de rôles. Utilisez des comptes nominatifs et des mots de passe uniques.");
        // Awaited before any control is built, so the initial LoadUsers call at the end runs after
        // this initialisation.
        await _connectionFactory.InitializeAsync();
        var username = Field("Nom d'utilisateur");
        // The watermark states the 12-character minimum; PasswordChar only masks what is typed.
        var password = new TextBox { Watermark = UiText.T("Mot de passe (12 caractères minimum)"), PasswordChar = '●', MinWidth = 260, Padding = new Thickness(10) };
        // SelectedIndex 0 preselects "Doctor", so the combo starts with a role chosen.
        var role = new ComboBox { MinWidth = 260, ItemsSource = new[] { "Doctor", "Nurse", "Receptionist", "Pharmacist", "Billing" }, SelectedIndex = 0 };
        var list = new ListBox { MinHeight = 200 };
        // UsersPanel holds the same control instances that are placed on the page below, so it
        // reads the form and fills the list directly.
        var users = new UsersPanel { owner = this, username = username, password = password, role = role, list = list };
        var create = ActionButton("Créer le compte", true);
        // SaveUser is passed as a method group to SafeRunAsync rather than called directly, so the
        // save runs through that wrapper.
        create.Click += async (_, _) => await SafeRunAsync(users.SaveUser);
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Créer un compte utilisateur"), username, password, role, create, new TextBlock { Text = UiText.T("Le mot de passe doit contenir au moins 12 caractères. Les comptes sont créés actifs."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#4B5563") } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Comptes enregistrés"), list } }));
        // Runs after both cards are added to _content, so the list is already on the page when it
        // is filled.
        await users.LoadUsers();
    }

    private async Task ShowDashboardAsync()
    {
        if (!CanAccess("Tableau de bord")) { BeginPage("Accès refusé", "Veuillez vous connecter."); return; }
        BeginPage("Tableau de bord", "Vue d’ensemble — les données affichées proviennent de la base locale.");
        await _database.InitializeAsync();
        // All six keys read below ("patients", "consultations", "appointments", "medicines",
        // "invoices", "low_stock") must be present in the result.
        var counts = await _database.GetCountsAsync();
        // Three equal star columns by two auto-height rows give six cells, one per metric.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnSpacing = 12, RowSpacing = 12 };
        // AddMetric takes column then row, so "Rendez-vous" lands at column 2, row 0.
        AddMetric(grid, "Patients", counts["patients"], 0, 0); AddMetric(grid, "Consultations", counts["consultations"], 1, 0); AddMetric(grid, "Rendez-vous", counts["appointments"], 2, 0);
        // Second row: "Médicaments" at column 0, "Factures" at column 1, "Alertes stock" at column
        // 2, all in row 1.
        AddMetric(grid, "Médicaments", counts["medicines"], 0, 1); AddMetric(grid, "Factures", counts["invoices"], 1, 1); AddMetric(grid, "Alertes stock", counts["low_stock"], 2, 1);
        // The welcome card is added before the grid, so it appears above the metrics.
        _content.Children.Add(Card(new StackPanel { Spacing = 8, Children = { new TextBlock { Text = UiText.T("Bienvenue sur TalnoTix"), FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Brush("#17220F") }, new TextBlock { Text = UiText.T("Gérez les informations administratives de votre établissement depuis une interface simple."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#374151") }, new Border { Background = Brush("#FFF7D6"), CornerRadius = new CornerRadius(7), Padding = new Thickness(10), Child = new TextBlock { Text = UiText.T("Important : prototype non certifié. N’y saisissez pas de données médicales réelles avant validation de la sécurité et des sauvegardes."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#5B4300") } } } }));
        _content.Children.Add(grid);
    }

    /// <summary>
    /// Places one metric card in the given grid cell using the Grid.SetColumn and Grid.SetRow
    /// attached properties. For example, ("Factures", 4, 1, 1) shows "FACTURES" over "4" in the
    /// middle cell of the second row.
    /// </summary>
    private void AddMetric(Grid grid, string title, long value, int column, int row)
    {
        // ToUpperInvariant keeps the casing of titles such as "Médicaments" → "MÉDICAMENTS"
        // independent of the current culture.
        var card = Card(new StackPanel { Spacing = 8, Children = { new TextBlock { Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brush("#6B7280") }, new TextBlock { Text = value.ToString(), FontSize = 30, FontWeight = FontWeight.Bold, Foreground = Brush("#171717") } } });
        Grid.SetColumn(card, column); Grid.SetRow(card, row); grid.Children.Add(card);
    }

    private async Task ShowPatientsAsync()
    {
        if (!CanAccess("Patients")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer les patients."); return; }
        BeginPage("Patients", "Créer, rechercher et modifier les dossiers administratifs de démonstration.");
        // Only the first five fields are form inputs; search is placed in the list card, not the
        // form card.
        var name = Field("Nom complet *"); var phone = Field("Téléphone"); var birth = Field("Date de naissance (AAAA-MM-JJ)"); var gender = Field("Sexe (optionnel)"); var notes = Field("Notes administratives (optionnel)"); var search = Field("Rechercher par nom ou téléphone");
        var list = new ListBox { MinHeight = 220 };
        var panel = new PatientsPanel { owner = this, search = search, list = list, name = name, phone = phone, birth = birth, gender = gender, notes = notes };
        // Changing the list selection invokes the panel's SelectPatient handler.
        list.SelectionChanged += panel.SelectPatient;
        // TextChanged fires on every edit, so SearchPatients runs for each keystroke.
        search.TextChanged += panel.SearchPatients;
        var save = ActionButton("Enregistrer le patient", true);
        save.Click += panel.SavePatientClick;
        var clear = ActionButton("Nouveau / Effacer", false); clear.Click += panel.NewPatient;
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Fiche patient"), name, phone, birth, gender, notes, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, clear } } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Dossiers enregistrés"), search, list } }));
        // The initial load runs after both cards are on the page.
        await panel.LoadPatients();
    }

    private async Task ShowAppointmentsAsync()
    {
        if (!CanAccess("Rendez-vous")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer les rendez-vous."); return; }
        BeginPage("Rendez-vous", "Planification, modification, suivi du statut et annulation des rendez-vous.");
        var patients = new ComboBox { MinWidth = 260, PlaceholderText = "Sélectionner un patient" };
        var date = Field("Date et heure (AAAA-MM-JJ HH:MM)"); var reason = Field("Motif du rendez-vous (250 caractères maximum)");
        // Index 0 preselects "Planifié" for a new appointment.
        var status = new ComboBox { MinWidth = 260, ItemsSource = new[] { "Planifié", "Confirmé", "Arrivé", "Terminé", "Annulé" }, SelectedIndex = 0 };
        var doctor = Field("Médecin"); var chiefComplaint = Field("Plainte principale"); var triage = Field("Notes de triage"); var vitals = Field("Constantes vitales");
        var list = new ListBox { MinHeight = 240 };
        // Unlike the users and patients panels, this panel is kept in a window field, and it is
        // replaced each time the page is shown.
        _appointments = new AppointmentsPanel { owner = this, patients = patients, list = list, date = date, reason = reason, status = status, doctor = doctor, chiefComplaint = chiefComplaint, triage = triage, vitals = vitals };
        // Awaited before the selection handler is wired and before any control is added to
        // _content.
        await _appointments.LoadPatients();
        list.SelectionChanged += _appointments.SelectAppointment;
        var create = ActionButton("Ajouter le rendez-vous", true);
        // Create, update and cancel go to window methods, while clear below goes directly to the
        // panel.
        create.Click += OnCreateAppointment;
        var update = ActionButton("Enregistrer les modifications", false);
        update.Click += OnUpdateAppointment;
        var cancel = ActionButton("Annuler le rendez-vous", false);
        cancel.Click += OnCancelAppointment;
        var clear = ActionButton("Nouveau / Effacer", false);
        clear.Click += _appointments.NewAppointment;
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Rendez-vous"), patients, date, reason, status, doctor, chiefComplaint, triage, vitals, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { create, update } }, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, clear } } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Rendez-vous enregistrés"), list } }));
        // Loads the list only after the form and list cards are on the page.
        await LoadAppointmentsAsync();
    }

    private async Task ShowConsultationsAsync()
    {
        if (!CanAccess("Consultations")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer les consultations."); return; }
        BeginPage("Consultations", "Enregistrement administratif des consultations. Les décisions médicales doivent rester sous responsabilité d’un professionnel.");
        // The combo is stored in the patients field before LoadConsultationChoicesAsync is
        // awaited. At that moment date, clinician, summary and consultationList have not yet been
        // reassigned for this page.
        var patients = new ComboBox { MinWidth = 260, PlaceholderText = "Sélectionner un patient" }; this.patients = patients; await LoadConsultationChoicesAsync();
        var date = Field("Date et heure (AAAA-MM-JJ HH:MM)"); var clinician = Field("Professionnel de santé"); var summary = Field("Résumé / motif de consultation");
        // The tuple assignment after this line stores the new list and three fields together in
        // window fields before the create button is wired.
        var list = new ListBox { MinHeight = 220 };
        (this.date, this.clinician, this.summary, consultationList) = (date, clinician, summary, list);
        var create = ActionButton("Enregistrer la consultation", true);
        create.Click += OnRecordConsultation;
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Nouvelle consultation"), patients, date, clinician, summary, create } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Historique des consultations"), list } }));
        // The history loads last, after both cards are on the page.
        await LoadConsultationsAsync();
    }
}
