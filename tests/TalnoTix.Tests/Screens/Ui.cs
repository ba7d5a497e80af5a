/*
 * Test helper that runs the real main window against a temporary home folder and drives it through
 * its controls. It finds buttons, text boxes, combo boxes and list boxes in the window's logical
 * tree by caption, placeholder or item text, sets their values and raises click events. Until then
 * pumps the UI dispatcher until a condition holds, usually one on the page title or status message
 * read from the window's private view model. Environment variables must be set before the window
 * is built. Dispose clears SQLite pools before deleting an owned folder.
 */
using System.Collections;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TalnoTix.src.Desktop.ViewModels;

namespace TalnoTix.Tests.Screens;

/// <summary>
/// Drives a real MainWindow whose data folder (HOME, XDG_DATA_HOME) is a temporary one, the way a
/// user would: by placeholder text, button caption and the status line.
/// </summary>
internal sealed class Ui : IDisposable
{
    public const string AdminPassword = "Motdepasse-123";
    /// <summary>
    /// True only when StartAsync created the folder itself; Dispose deletes the folder only in that
    /// case.
    /// </summary>
    private readonly bool _ownsFolder;
    public string Home { get; }
    public MainWindow Window { get; private set; } = null!;

    private Ui(string home, bool ownsFolder)
    {
        Home = home;
        _ownsFolder = ownsFolder;
    }

    public static async Task<Ui> StartAsync(string? home = null)
    {
        // A null home creates a fresh temporary folder owned by this instance, while a given home,
        // as passed by RestartAsync, is reused and left on disk.
        var ui = new Ui(home ?? Directory.CreateTempSubdirectory("talnotix-ui-").FullName, home is null);
        // These process-wide variables are set before MainWindow is constructed, so the window's
        // data folder resolves inside Home.
        Environment.SetEnvironmentVariable("HOME", ui.Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(ui.Home, "data"));
        ui.Window = new MainWindow();
        ui.Window.Show();
        // The first caption matches a folder that already has users (see RestartAsync) and the
        // second a first-run folder (see StartAsAdminAsync).
        Assert.True(await ui.Until(() => ui.Buttons.Contains("Se connecter") || ui.Buttons.Contains("Créer l'administrateur")), "sign-in card");
        return ui;
    }

    /// <summary>Opens a first-run data folder signed in as its administrator.</summary>
    public static async Task<Ui> StartAsAdminAsync()
    {
        var ui = await StartAsync();
        ui.Type("Nom d'utilisateur", "admin");
        ui.Type("Mot de passe", AdminPassword);
        ui.Type("Confirmer le mot de passe", AdminPassword);
        await ui.ClickAsync("Créer l'administrateur");
        Assert.True(await ui.Until(() => ui.Title == "Tableau de bord"), "dashboard");
        return ui;
    }

    public async Task SignInAsync(string username, string password)
    {
        Type("Nom d'utilisateur", username);
        Type("Mot de passe", password);
        await ClickAsync("Se connecter");
    }

    public async Task OpenAsync(string page, string title)
    {
        await ClickAsync(page);
        Assert.True(await Until(() => Title == title), title);
    }

    public IEnumerable<T> All<T>() => Window.GetLogicalDescendants().OfType<T>();
    /// <summary>
    /// Buttons whose Content is not a string appear as empty strings.
    /// </summary>
    public List<string> Buttons => All<Button>().Select(b => b.Content as string ?? "").ToList();
    /// <summary>
    /// Reflection on a private field; a renamed field makes GetField return null and this throws.
    /// </summary>
    private MainWindowViewModel ViewModel => (MainWindowViewModel)typeof(MainWindow).GetField("_viewModel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window)!;
    public string Title => ViewModel.PageTitle;
    public string Status => ViewModel.StatusMessage;
    public List<string> Texts => All<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// <summary>
    /// Single throws when no text box, or more than one, has this placeholder.
    /// </summary>
    public TextBox Box(string placeholder) => All<TextBox>().Single(t => t.PlaceholderText == placeholder);
    public void Type(string placeholder, string text) => Box(placeholder).Text = text;

    /// <summary>A combo box by its placeholder or by one of its items.</summary>
    public ComboBox Combo(string placeholderOrItem) => All<ComboBox>().First(c => c.PlaceholderText == placeholderOrItem || Items(c).Contains(placeholderOrItem));

    public void Choose(string combo, string itemStart)
    {
        var box = Combo(combo);
        // Takes the first item whose ToString starts ordinally with itemStart, and throws if none
        // does or ItemsSource is null.
        box.SelectedItem = box.ItemsSource!.Cast<object>().First(i => i.ToString()!.StartsWith(itemStart, StringComparison.Ordinal));
    }

    /// <summary>
    /// A null ItemsSource yields an empty list.
    /// </summary>
    public static List<string> Items(ItemsControl control) => (control.ItemsSource as IEnumerable)?.Cast<object>().Select(i => i.ToString()!).ToList() ?? [];

    public ListBox List(int index) => All<ListBox>().ElementAt(index);

    public async Task ClickAsync(string caption)
    {
        // Raises the click event directly, without pointer input; First throws if no button has
        // this exact caption.
        All<Button>().First(b => b.Content as string == caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The condition is never true, so this only pumps the dispatcher for about 150 ms so that
        // click handlers can advance.
        await Until(() => false, TimeSpan.FromMilliseconds(150));
    }

    /// <summary>Lets the window's async handlers run until the condition holds or time runs out.</summary>
    public async Task<bool> Until(Func<bool> condition, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(15));
        while (DateTime.UtcNow < end)
        {
            // Runs queued UI work, including posted async continuations, before each check.
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(15);
        }
        return false;
    }

    public async Task<Ui> RestartAsync()
    {
        Window.Close();
        var next = await StartAsync(Home);
        // Signs in as admin, so Home must come from StartAsAdminAsync; the returned Ui does not
        // own Home, so the original must still be disposed to delete it.
        await next.SignInAsync("admin", AdminPassword);
        Assert.True(await next.Until(() => next.Title == "Tableau de bord"), "dashboard after restart");
        return next;
    }

    public void Dispose()
    {
        Window.Close();
        UiText.SetLanguage("fr");
        // Releases pooled connections that keep the database file open, so the folder can be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (_ownsFolder) Directory.Delete(Home, recursive: true);
    }
}
