/*
 * Holds the main window's bindable state: page title, status message, and the signed-in user's
 * name and role, with the user fields empty until assigned. Each setter goes through SetField,
 * which stores the value and raises PropertyChanged so bound controls refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalnoTix.src.Desktop.ViewModels;

public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private string _pageTitle = "Tableau de bord";
    private string _statusMessage = "Connecté à la base locale.";
    private string _currentUserName = string.Empty;
    private string _currentUserRole = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string PageTitle
    {
        get => _pageTitle;
        set => SetField(ref _pageTitle, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public string CurrentUserName
    {
        get => _currentUserName;
        set => SetField(ref _currentUserName, value);
    }

    public string CurrentUserRole
    {
        get => _currentUserRole;
        set => SetField(ref _currentUserRole, value);
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early, so assigning the current title again raises no event and
        // triggers no UI update.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // CallerMemberName supplies the calling property's name, e.g. "StatusMessage", so the
        // event names the binding that changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
