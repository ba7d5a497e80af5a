/*
 * Creates a user account from the users panel inputs once a non-blank name, a non-blank password
 * and a string role are present, then clears the name and password boxes and reloads the user
 * list.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalnoTix.src.Domain.Entities;

namespace TalnoTix;

public partial class MainWindow
{
    private sealed partial class UsersPanel
    {
        internal async Task SaveUser()
        {
            if (string.IsNullOrWhiteSpace(username.Text) || string.IsNullOrWhiteSpace(password.Text) || role.SelectedItem is not string roleName)
            {
                owner.SetStatus("Renseignez le nom d'utilisateur, le mot de passe et le rôle.", true);
                return;
            }

            // The username is trimmed but the password is passed exactly as typed; createdBy is
            // null when no user is signed in.
            await owner._authentication.CreateUserAsync(username.Text.Trim(), password.Text, roleName, createdBy: owner._currentUser?.Username);
            username.Text = "";
            password.Text = "";
            await LoadUsers();
            owner.SetStatus("Compte utilisateur créé.", false);
        }
    }
}
