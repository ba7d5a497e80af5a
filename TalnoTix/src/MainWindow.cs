/*
 * Builds the whole user interface in code rather than markup. The constructor wires SQLite-backed
 * repositories and an authentication service around one shared connection factory, then shows a
 * login card, or a first-setup card when no users exist. A successful sign-in calls BuildShell,
 * which replaces the window content with a role-filtered sidebar and a scrollable body holding a
 * bound title, a bound status line and a shared content panel. Page methods such as ShowAuditAsync
 * call BeginPage to reset that panel and then fill it. Sidebar clicks go through SafeRunAsync, so
 * exceptions become a red status message, and logging out returns to the login card.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalnoTix.src.Infrastructure.Persistence;
using TalnoTix.src.Infrastructure.Repositories;
using TalnoTix.src.Application.Services;
using TalnoTix.src.Domain.Entities;
using TalnoTix.src.Infrastructure.Security;
using TalnoTix.src.Desktop.ViewModels;
using Microsoft.Data.Sqlite;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TalnoTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source object for the bindings set up in the constructor; pages change the title and status
    /// text by setting PageTitle and StatusMessage here, not by writing to the TextBlocks.
    /// </summary>
    private readonly MainWindowViewModel _viewModel = new();
    /// <summary>
    /// Only the audit page uses this database object here, and it calls InitializeAsync on it
    /// before querying.
    /// </summary>
    private readonly HospitalDatabase _database = new();
    /// <summary>
    /// The one connection factory shared by all repositories and the authentication service;
    /// ShowAuthenticationAsync initializes it before any of them is used.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory = new();
    private readonly SqliteHospitalUserRepository _users;

    private readonly SqlitePatientRepository _patientRepository;

    private readonly SqliteConsultationRepository _consultationRepository;

    private readonly SqliteAppointmentRepository _appointmentRepository;

    private readonly AuthenticationService _authentication;
    /// <summary>
    /// Long-lived panel that pages fill; it outlives each BuildShell call, which moves it into the
    /// new body.
    /// </summary>
    private readonly StackPanel _content = new() { Spacing = 16 };
    /// <summary>
    /// Null while nobody is signed in; CanAccess then passes a null role to ModuleAuthorization.
    /// </summary>
    private HospitalUser? _currentUser;
    /// <summary>
    /// Like _status and _content, created once and reattached on every shell rebuild so its binding
    /// survives.
    /// </summary>
    private readonly TextBlock _pageTitle = new() { FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Brush("#171717") };
    private readonly TextBlock _status = new() { FontSize = 12, Foreground = Brush("#6B7280") };

    public MainWindow()
    {
        InitializeComponent();
        // Bindings are made once here; because the same TextBlocks are reused, BuildShell never
        // needs to rebind them.
        _pageTitle.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("PageTitle") { Source = _viewModel });
        _status.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("StatusMessage") { Source = _viewModel });
        _users = new SqliteHospitalUserRepository(_connectionFactory);
        _patientRepository = new SqlitePatientRepository(_connectionFactory);
        _consultationRepository = new SqliteConsultationRepository(_connectionFactory);
        _appointmentRepository = new SqliteAppointmentRepository(_connectionFactory);
        _authentication = new AuthenticationService(_connectionFactory, _users, new PasswordHasher());
        // Started without awaiting; ShowAuthenticationAsync catches its own exceptions and shows
        // them as window content instead.
        _ = ShowAuthenticationAsync();
    }


    private async Task ShowAuthenticationAsync()
    {
        try
        {
            await _connectionFactory.InitializeAsync();
            // No users yet means first setup: the confirmation box is shown and submit creates the
            // administrator instead of signing in.
            var firstSetup = await _authentication.CountUsersAsync() == 0;
            var username = new TextBox
            {
                Watermark = UiText.T("Nom d'utilisateur"),
                MinWidth = 280,
                Padding = new Avalonia.Thickness(10)
            };
            var password = new TextBox
            {
                Watermark = UiText.T("Mot de passe"),
                PasswordChar = '●',
                MinWidth = 280,
                Padding = new Avalonia.Thickness(10)
            };
            var confirmation = new TextBox
            {
                Watermark = UiText.T("Confirmer le mot de passe"),
                PasswordChar = '●',
                MinWidth = 280,
                Padding = new Avalonia.Thickness(10),
                IsVisible = firstSetup
            };
            var language = new ComboBox
            {
                ItemsSource = new[] { "Français", "English" },
                SelectedIndex = UiText.IsEnglish ? 1 : 0,
                MinWidth = 120
            };
            // Changing the language rebuilds the whole card by calling this method again, which
            // discards anything typed and runs InitializeAsync again; the inequality check stops
            // the rebuilt combo box from triggering another rebuild.
            language.SelectionChanged += async (_, _) =>
            {
                var next = language.SelectedIndex == 1 ? "en" : "fr";
                if (next != UiText.Language)
                {
                    UiText.SetLanguage(next);
                    await ShowAuthenticationAsync();
                }
            };
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B91C1C") };
            var submit = ActionButton(firstSetup ? "Créer l'administrateur" : "Se connecter");
            submit.Click += async (_, _) =>
            {
                // Disabled while the request is awaited to prevent double submission; the finally
                // block re-enables it even after the early returns below.
                submit.IsEnabled = false;
                try
                {
                    if (firstSetup)
                    {
                        // Checked only during first setup, and before anything is created; a
                        // mismatch returns without calling the service.
                        if (password.Text != confirmation.Text)
                        {
                            message.Text = UiText.T("Les mots de passe ne correspondent pas.");
                            return;
                        }
                        // Null text becomes an empty string, so any rule on username or password
                        // length is left to the service.
                        _currentUser = await _authentication.CreateInitialAdministratorAsync(username.Text ?? "", password.Text ?? "");
                    }
                    else
                    {
                        // A null result covers both wrong credentials and a disabled account,
                        // which is why one message names both.
                        _currentUser = await _authentication.AuthenticateAsync(username.Text ?? "", password.Text ?? "");
                        if (_currentUser is null)
                        {
                            message.Text = UiText.T("Identifiants incorrects ou compte désactivé.");
                            return;
                        }
                    }
                    // BuildShell replaces Content, so the login card is gone before the dashboard
                    // loads.
                    BuildShell();
                    await ShowDashboardAsync();
                }
                catch (Exception ex)
                {
                    // Service errors, such as a rejected administrator creation, are shown
                    // verbatim in the card.
                    message.Text = ex.Message;
                }
                finally
                {
                    submit.IsEnabled = true;
                }
            };
            var card = new StackPanel { Spacing = 14, Width = 360 };
            card.Children.Add(new TextBlock { Text = UiText.T("✚ TalnoTix"), FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Brush("#171717"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center });
            card.Children.Add(new TextBlock { Text = firstSetup ? UiText.T("Première configuration — créez le compte administrateur.") : UiText.T("Connectez-vous pour accéder aux modules hospitaliers."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#4B5563") });
            card.Children.Add(language);
            card.Children.Add(username);
            card.Children.Add(password);
            card.Children.Add(confirmation);
            card.Children.Add(submit);
            card.Children.Add(message);
            Content = new Grid
            {
                Background = Brush("#F3F4F6"),
                Children =
                {
                    new Border
                    {
                        Background = Avalonia.Media.Brushes.White,
                        BorderBrush = Brush("#E5E7EB"), BorderThickness = new Avalonia.Thickness(1),
                        CornerRadius = new Avalonia.CornerRadius(16), Padding = new Avalonia.Thickness(32),
                        Width = 440, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Child = card
                    }
                }
            };
        }
        catch (Exception ex)
        {
            // An initialization failure replaces the whole window with this text; nothing offers a
            // retry.
            Content = new TextBlock { Text = UiText.T("Impossible d'initialiser la connexion : ") + ex.Message, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };
        }
    }

    private bool CanAccess(string module) => ModuleAuthorization.CanAccess(_currentUser?.Role, module);

    /// <summary>
    /// The label doubles as the module key, so it only fits entries whose label matches the module
    /// name; the audit entry, whose key differs from its label, calls CanAccess directly.
    /// </summary>
    private void AddProtectedNav(StackPanel nav, string label, Func<Task> action)
    {
        if (CanAccess(label))
            AddNav(nav, label, action);
    }

    private void Logout()
    {
        // The user is cleared before the login card is rebuilt, so no protected entry can pass
        // CanAccess in between.
        _currentUser = null;
        _content.Children.Clear();
        _ = ShowAuthenticationAsync();
    }

    private void BuildShell()
    {
        // The persistent title, status and content controls are detached from the previous shell's
        // panels first, because Avalonia will not add a control that still has a parent.
        if (_pageTitle.Parent is Avalonia.Controls.Panel oldHeader)
            oldHeader.Children.Remove(_pageTitle);
        if (_status.Parent is Avalonia.Controls.Panel oldStatus)
            oldStatus.Children.Remove(_status);
        if (_content.Parent is Avalonia.Controls.Panel oldParent)
            oldParent.Children.Remove(_content);

        var nav = new StackPanel { Width = 220, Spacing = 8, Background = Brush("#171717") };

        // Brand block
        var header = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 0, 0, 18) };
        var brandBlock = new Border
        {
            Background = Brush("#A8E66B"), CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(12),
            Child = new TextBlock { Text = UiText.T("✚  TalnoTix"), Foreground = Brush("#171717"), FontSize = 20, FontWeight = FontWeight.Bold }
        };
        header.Children.Add(brandBlock);
        header.Children.Add(new TextBlock { Text = UiText.T("GESTION HOSPITALIÈRE"), Foreground = Brush("#D1D5DB"), FontSize = 10, Margin = new Thickness(4, 6, 4, 6) });
        nav.Children.Add(header);

        // Dashboard, Users, Audit and Backup are checked with explicit module keys; for Audit and
        // Backup these differ from the displayed label.
        if (CanAccess("Tableau de bord")) AddNav(nav, "Tableau de bord", ShowDashboardAsync);
        AddProtectedNav(nav, "Patients", ShowPatientsAsync);
        AddProtectedNav(nav, "Consultations", ShowConsultationsAsync);
        AddProtectedNav(nav, "Rendez-vous", ShowAppointmentsAsync);
        AddProtectedNav(nav, "Pharmacie / Stocks", ShowMedicinesAsync);
        AddProtectedNav(nav, "Facturation", ShowInvoicesAsync);
        if (CanAccess("Utilisateurs")) AddNav(nav, "Utilisateurs", ShowUsersAsync);
        if (CanAccess("Audit")) AddNav(nav, "Journal d'audit", ShowAuditAsync);
        if (CanAccess("Sauvegarde")) AddNav(nav, "Sauvegarde", ShowBackupAsync);

        var logout = new Button { Content = UiText.T("Se déconnecter"), Background = Avalonia.Media.Brushes.Transparent, Foreground = Avalonia.Media.Brushes.White, Padding = new Avalonia.Thickness(12, 11), CornerRadius = new Avalonia.CornerRadius(7), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        logout.Click += (_, _) => Logout();
        nav.Children.Add(logout);

        // Divider
        nav.Children.Add(new Border { Height = 1, Background = Brush("#404040"), Margin = new Thickness(4, 18, 4, 18) });

        nav.Children.Add(new TextBlock { Text = UiText.T("Prototype local\nDonnées enregistrées sur cet appareil"), Foreground = Brush("#D1D5DB"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) });

        var body = new StackPanel { Margin = new Thickness(28), Spacing = 18 };
        var language = new ComboBox
        {
            ItemsSource = new[] { "Français", "English" },
            SelectedIndex = UiText.IsEnglish ? 1 : 0,
            MinWidth = 120
        };
        // Switching language here rebuilds the shell, because nav labels are translated only when
        // they are built, and then jumps to the dashboard, so the page the user was on is lost.
        language.SelectionChanged += async (_, _) =>
        {
            var next = language.SelectedIndex == 1 ? "en" : "fr";
            if (next != UiText.Language)
            {
                UiText.SetLanguage(next);
                BuildShell();
                await SafeRunAsync(ShowDashboardAsync);
            }
        };
        // Language selector sits right-aligned above the page title.
        body.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { new TextBlock { Text = UiText.T("Langue") }, language } });
        body.Children.Add(_pageTitle);
        body.Children.Add(_status);
        body.Children.Add(new Border { Height = 1, Background = Brush("#E5E7EB") });
        body.Children.Add(_content);

        var scrollViewer = new ScrollViewer { Content = body, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

        // Sidebar column is fixed at 240 pixels; the scrollable body takes the remaining width.
        var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*") };
        var sidebarBorder = new Border { Padding = new Thickness(18), Background = Brush("#171717"), Child = nav };
        Grid.SetColumn(sidebarBorder, 0);
        Grid.SetColumn(scrollViewer, 1);
        mainGrid.Children.Add(sidebarBorder);
        mainGrid.Children.Add(scrollViewer);

        Content = mainGrid;
    }

    /// <summary>
    /// Every call parses the hex string and allocates a new brush; Color.Parse throws on malformed
    /// input, and all callers here pass literals.
    /// </summary>
    private static IBrush Brush(string color) => new SolidColorBrush(Avalonia.Media.Color.Parse(color));

    /// <summary>
    /// The label is translated once, at creation, which is why a language change has to rebuild the
    /// sidebar.
    /// </summary>
    private void AddNav(StackPanel nav, string label, Func<Task> action)
    {
        var button = new Button
        {
            Content = UiText.T(label),
            Background = Avalonia.Media.Brushes.Transparent,
            Foreground = Avalonia.Media.Brushes.White,
            Padding = new Avalonia.Thickness(12, 11),
            CornerRadius = new Avalonia.CornerRadius(7),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        // Routing the click through SafeRunAsync keeps a page's exception from escaping the async
        // event handler.
        button.Click += async (_, _) => await SafeRunAsync(action);
        nav.Children.Add(button);
    }

    /// <summary>
    /// Any exception from the page action is turned into an error status line and not rethrown.
    /// </summary>
    private async Task SafeRunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { SetStatus("Erreur : " + ex.Message, true); }
    }

    /// <summary>
    /// Translates both texts and clears the shared panel, so each page starts empty; the status
    /// colour is left unchanged.
    /// </summary>
    private void BeginPage(string title, string description)
    {
        _viewModel.PageTitle = UiText.T(title);
        _viewModel.StatusMessage = UiText.T(description);
        _content.Children.Clear();
    }

    /// <summary>
    /// The colour set here stays until the next SetStatus call, since BeginPage changes only the
    /// text.
    /// </summary>
    private void SetStatus(string text, bool error = false)
    {
        _viewModel.StatusMessage = UiText.T(text);
        _status.Foreground = Brush(error ? "#B91C1C" : "#6B7280");
    }

    private Border Card(Control child)
        => new() { Background = Avalonia.Media.Brushes.White, BorderBrush = Brush("#E5E7EB"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(12), Padding = new Avalonia.Thickness(18), Child = child };

    private TextBlock Heading(string text)
        => new() { Text = UiText.T(text), FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = Brush("#171717") };

    private TextBox Field(string watermark)
        => new() { Watermark = UiText.T(watermark), MinWidth = 220, Padding = new Avalonia.Thickness(10), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };

    /// <summary>
    /// Primary buttons are green, secondary ones yellow; both use dark text.
    /// </summary>
    private Button ActionButton(string text, bool primary = true)
        => new()
        {
            Content = UiText.T(text),
            Padding = new Avalonia.Thickness(14, 10),
            Background = Brush(primary ? "#A8E66B" : "#FFD43B"),
            Foreground = Brush("#171717"),
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new Avalonia.CornerRadius(7)
        };

    /// <summary>
    /// The role check is repeated here, so the page refuses access even when reached without its
    /// nav button.
    /// </summary>
    private async Task ShowAuditAsync()
    {
        if (!CanAccess("Audit")) { BeginPage("Accès refusé", "Seul un administrateur peut consulter le journal d'audit."); return; }
        BeginPage("Journal d'audit", "Historique local des opérations métier et des événements de sécurité. Les informations médicales détaillées ne sont pas copiées dans ce journal.");
        await _database.InitializeAsync();
        var list = new ListBox { MinHeight = 420 };
        // Merges business and security logs into one list; security rows get the fixed entity
        // 'security', sorting by the first column puts the newest timestamps first, and at most
        // 500 rows come back.
        const string sql = """
            SELECT created_at, actor, action, entity, details
            FROM audit_log
            UNION ALL
            SELECT created_at_utc, actor, action, 'security', details
            FROM security_audit_log
            ORDER BY 1 DESC
            LIMIT 500;
            """;
        // Each row becomes one line of the five columns joined with middle dots, in timestamp,
        // actor, action, entity, details order.
        list.ItemsSource = await _database.GetRowsAsync(sql, r => $"{r.GetString(0)} · {r.GetString(1)} · {r.GetString(2)} · {r.GetString(3)} · {r.GetString(4)}");
        _content.Children.Add(Card(new StackPanel
        {
            Spacing = 10,
            Children = {
                    Heading("Dernières opérations"), list,
                    new TextBlock { Text = UiText.T("Le journal est local. Il ne remplace pas une stratégie de conservation, de sauvegarde et de protection contre la falsification."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#6B7280") }
                }
        }));
    }
}
