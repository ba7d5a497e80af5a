/*
 * Drives the Avalonia application headlessly through whole user journeys: first start, sign-in and
 * language switching, user roles, patients, consultations, appointments, pharmacy stock, billing,
 * the audit log and backup restore. Each test starts its own application run, most of them already
 * signed in as administrator. Controls are found by their French placeholder or button text, and
 * the assertions read the status line, list items and window title. StartWithPatientAsync saves
 * one patient so the consultation, appointment, audit and backup tests have someone to select.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace TalnoTix.Tests.Screens;

public sealed class ScreenTests
{
    [AvaloniaFact]
    public async Task First_start_creates_the_administrator_and_opens_the_dashboard()
    {
        using var ui = await Ui.StartAsync();
        ui.Type("Nom d'utilisateur", "admin");
        ui.Type("Mot de passe", Ui.AdminPassword);
        // A mismatched confirmation is tried first, then a 5-character password against the
        // 12-character minimum, before the valid pair opens the dashboard.
        ui.Type("Confirmer le mot de passe", "Autre-mot-de-passe");
        await ui.ClickAsync("Créer l'administrateur");
        Assert.Contains("Les mots de passe ne correspondent pas.", ui.Texts);

        ui.Type("Mot de passe", "court");
        ui.Type("Confirmer le mot de passe", "court");
        await ui.ClickAsync("Créer l'administrateur");
        Assert.Contains(ui.Texts, t => t.StartsWith("Le mot de passe doit contenir au moins 12 caractères."));

        ui.Type("Mot de passe", Ui.AdminPassword);
        ui.Type("Confirmer le mot de passe", Ui.AdminPassword);
        await ui.ClickAsync("Créer l'administrateur");
        Assert.True(await ui.Until(() => ui.Title == "Tableau de bord"));
        // On a fresh database the dashboard shows six counters at zero.
        Assert.Equal(6, ui.Texts.Count(t => t == "0"));
    }

    [AvaloniaFact]
    public async Task Sign_out_sign_in_refuses_a_wrong_password_and_switches_language()
    {
        using var ui = await Ui.StartAsAdminAsync();
        await ui.ClickAsync("Se déconnecter");
        Assert.True(await ui.Until(() => ui.Buttons.Contains("Se connecter")));
        await ui.SignInAsync("admin", "Mauvais-mot-de-passe");
        Assert.True(await ui.Until(() => ui.Texts.Contains("Identifiants incorrects ou compte désactivé.")));

        // Index 1 switches to English; typing "ADMIN" still signs in because usernames match
        // without case.
        ui.Combo("English").SelectedIndex = 1;
        Assert.True(await ui.Until(() => ui.Buttons.Contains("Sign in")));
        ui.Type("Username", "ADMIN");
        ui.Type("Password", Ui.AdminPassword);
        await ui.ClickAsync("Sign in");
        Assert.True(await ui.Until(() => ui.Title == "Dashboard"));
        Assert.Contains("Sign out", ui.Buttons);
        Assert.Contains("Billing", ui.Buttons);

        // Index 0 brings back the French title and labels.
        ui.Combo("English").SelectedIndex = 0;
        Assert.True(await ui.Until(() => ui.Title == "Tableau de bord" && ui.Buttons.Contains("Facturation")));

        // A dashboard that fails to load after a switch shows its error instead of ending the program.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.WriteAllText(Path.Combine(ui.Home, "data", "TalnoTix", "talnotix.db"), "pas une base de données");
        ui.Combo("English").SelectedIndex = 1;
        Assert.True(await ui.Until(() => ui.Status.StartsWith("Erreur : ") && ui.Buttons.Contains("Billing")));
    }

    [AvaloniaFact]
    public async Task Users_are_created_with_their_roles_and_a_receptionist_sees_three_modules()
    {
        using var ui = await Ui.StartAsAdminAsync();
        await ui.OpenAsync("Utilisateurs", "Utilisateurs");
        async Task CreateAsync(string name, string password, string role)
        {
            ui.Type("Nom d'utilisateur", name);
            ui.Type("Mot de passe (12 caractères minimum)", password);
            // The role box is found by its current item "Doctor" and the wanted role is set by
            // value.
            ui.Combo("Doctor").SelectedItem = role;
            await ui.ClickAsync("Créer le compte");
        }

        await CreateAsync("drmartin", "Docteur-Martin1", "Doctor");
        // The too-short password is refused with a status message, and the retry with a valid one
        // brings the list to three accounts.
        await CreateAsync("accueil", "court", "Receptionist");
        Assert.True(await ui.Until(() => ui.Status.StartsWith("Erreur : Le mot de passe doit contenir au moins 12 caractères.")));
        await CreateAsync("accueil", "Accueil-Central1", "Receptionist");
        Assert.True(await ui.Until(() => Ui.Items(ui.List(0)).Count == 3));
        // The user list is sorted by username, each row being name, role and state joined by " ·
        // ".
        Assert.Equal(["accueil · Receptionist · Actif", "admin · Admin · Actif", "drmartin · Doctor · Actif"], Ui.Items(ui.List(0)));

        await ui.ClickAsync("Se déconnecter");
        await ui.SignInAsync("accueil", "Accueil-Central1");
        Assert.True(await ui.Until(() => ui.Title == "Tableau de bord"));
        // A receptionist's navigation holds only the dashboard, Patients and Rendez-vous, plus
        // sign-out.
        Assert.Equal(["Tableau de bord", "Patients", "Rendez-vous", "Se déconnecter"], ui.Buttons);
    }

    [AvaloniaFact]
    public async Task Patients_are_created_searched_and_edited_across_a_restart()
    {
        using var ui = await Ui.StartAsAdminAsync();
        await ui.OpenAsync("Patients", "Patients");
        async Task SaveAsync(string name, string phone, string birth, string notes)
        {
            ui.Type("Nom complet *", name);
            ui.Type("Téléphone", phone);
            ui.Type("Date de naissance (AAAA-MM-JJ)", birth);
            ui.Type("Sexe (optionnel)", "F");
            ui.Type("Notes administratives (optionnel)", notes);
            await ui.ClickAsync("Enregistrer le patient");
        }

        await SaveAsync("Awa Diallo Ndiaye", "770000000", "1985-04-17", "Allergie");
        await SaveAsync("Élodie Martin", "0612345678", "1990-12-01", "Mutuelle");
        // A birth date of tomorrow is rejected, so only two patients are listed.
        await SaveAsync("Futur Bébé", "", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "");
        Assert.True(await ui.Until(() => ui.Status == "Date de naissance invalide. Utilisez AAAA-MM-JJ et une date non future."));
        var patients = ui.List(0);
        Assert.Equal(2, Ui.Items(patients).Count);

        // "NDIA" matches the name in any case, and "0612" matches a phone prefix.
        ui.Type("Rechercher par nom ou téléphone", "NDIA");
        Assert.True(await ui.Until(() => Ui.Items(patients).SequenceEqual(["Awa Diallo Ndiaye · 770000000"])));
        ui.Type("Rechercher par nom ou téléphone", "0612");
        Assert.True(await ui.Until(() => Ui.Items(patients).SequenceEqual(["Élodie Martin · 0612345678"])));

        // With the list filtered to Élodie, index 0 selects her and fills the form; saving then
        // updates her rather than adding a patient.
        patients.SelectedIndex = 0;
        Assert.Equal("Mutuelle", ui.Box("Notes administratives (optionnel)").Text);
        ui.Type("Téléphone", "0700000000");
        ui.Type("Notes administratives (optionnel)", "Nouvelle mutuelle");
        await ui.ClickAsync("Enregistrer le patient");
        Assert.True(await ui.Until(() => ui.Status == "Patient enregistré dans la base locale."));

        // After a restart both patients are listed in name order with the edited phone, and
        // selecting Élodie shows the new notes and her original birth date.
        using var again = await ui.RestartAsync();
        await again.OpenAsync("Patients", "Patients");
        Assert.Equal(["Awa Diallo Ndiaye · 770000000", "Élodie Martin · 0700000000"], Ui.Items(again.List(0)));
        again.List(0).SelectedIndex = 1;
        Assert.Equal(("0700000000", "Nouvelle mutuelle", "1990-12-01"), (again.Box("Téléphone").Text, again.Box("Notes administratives (optionnel)").Text, again.Box("Date de naissance (AAAA-MM-JJ)").Text));
    }

    private static async Task<Ui> StartWithPatientAsync()
    {
        var ui = await Ui.StartAsAdminAsync();
        await ui.OpenAsync("Patients", "Patients");
        ui.Type("Nom complet *", "Awa Diallo");
        await ui.ClickAsync("Enregistrer le patient");
        Assert.True(await ui.Until(() => ui.Status == "Patient enregistré dans la base locale."));
        return ui;
    }

    [AvaloniaFact]
    public async Task A_consultation_is_recorded_and_listed_with_its_practitioner()
    {
        using var ui = await StartWithPatientAsync();
        await ui.OpenAsync("Consultations", "Consultations");
        // The valid time is one hour back, formatted the way the list shows it, so the row can be
        // matched exactly later.
        var when = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm");
        ui.Choose("Sélectionner un patient", "Awa Diallo");
        // A date two days ahead fails with the "Erreur : " message, and a day-first date fails the
        // format check with its own message, before the past time is saved.
        ui.Type("Date et heure (AAAA-MM-JJ HH:MM)", DateTime.Now.AddDays(2).ToString("yyyy-MM-dd HH:mm"));
        ui.Type("Professionnel de santé", "Dr Martin Dupuis");
        ui.Type("Résumé / motif de consultation", "Fièvre et toux");
        await ui.ClickAsync("Enregistrer la consultation");
        Assert.True(await ui.Until(() => ui.Status == "Erreur : La date de consultation ne peut pas être dans le futur."));
        ui.Type("Date et heure (AAAA-MM-JJ HH:MM)", "13/12/2026 10:00");
        await ui.ClickAsync("Enregistrer la consultation");
        Assert.True(await ui.Until(() => ui.Status == "Date invalide. Format attendu : AAAA-MM-JJ HH:MM."));

        ui.Type("Date et heure (AAAA-MM-JJ HH:MM)", when);
        await ui.ClickAsync("Enregistrer la consultation");
        Assert.True(await ui.Until(() => ui.Status == "Consultation enregistrée."));
        var row = Assert.Single(Ui.Items(ui.List(0)));
        // Only the end of the row is checked: patient, time, practitioner and summary.
        Assert.EndsWith($" · Awa Diallo · {when} · Dr Martin Dupuis — Fièvre et toux", row);
    }

    [AvaloniaFact]
    public async Task An_appointment_is_added_updated_with_triage_and_cancelled()
    {
        using var ui = await StartWithPatientAsync();
        await ui.OpenAsync("Rendez-vous", "Rendez-vous");
        async Task AddAsync()
        {
            ui.Choose("Sélectionner un patient", "Awa Diallo");
            // "9:30" with a one-digit hour is accepted and shown back as "09:30".
            ui.Type("Date et heure (AAAA-MM-JJ HH:MM)", "2030-05-03 9:30");
            ui.Type("Motif du rendez-vous (250 caractères maximum)", "Contrôle");
            await ui.ClickAsync("Ajouter le rendez-vous");
        }

        await AddAsync();
        Assert.True(await ui.Until(() => ui.Status == "Rendez-vous ajouté."));
        // Adding the same patient at the same minute a second time is refused as a conflict.
        await AddAsync();
        Assert.True(await ui.Until(() => ui.Status == "Ce patient possède déjà un rendez-vous actif à cette date et heure."));

        var list = ui.List(0);
        list.SelectedIndex = 0;
        Assert.Equal(("2030-05-03 09:30", "Contrôle", ""), (ui.Box("Date et heure (AAAA-MM-JJ HH:MM)").Text, ui.Box("Motif du rendez-vous (250 caractères maximum)").Text, ui.Box("Médecin").Text));
        ui.Combo("Arrivé").SelectedItem = "Arrivé";
        ui.Type("Médecin", "Dr Sow");
        ui.Type("Plainte principale", "Douleur thoracique");
        ui.Type("Notes de triage", "Priorité 2");
        ui.Type("Constantes vitales", "TA 12/8");
        // After saving, Nouveau / Effacer empties the triage fields and the date, and reselecting
        // the row reloads the stored values.
        await ui.ClickAsync("Enregistrer les modifications");
        Assert.True(await ui.Until(() => ui.Status == "Rendez-vous modifié."));
        await ui.ClickAsync("Nouveau / Effacer");
        Assert.All(["Médecin", "Plainte principale", "Notes de triage", "Constantes vitales", "Date et heure (AAAA-MM-JJ HH:MM)"], p => Assert.Equal("", ui.Box(p).Text));

        list.SelectedIndex = 0;
        Assert.Equal(("Arrivé", "Dr Sow", "Douleur thoracique", "Priorité 2", "TA 12/8"),
            (ui.Combo("Arrivé").SelectedItem, ui.Box("Médecin").Text, ui.Box("Plainte principale").Text, ui.Box("Notes de triage").Text, ui.Box("Constantes vitales").Text));
        // Cancelling keeps the appointment in the list with status "Annulé".
        await ui.ClickAsync("Annuler le rendez-vous");
        Assert.True(await ui.Until(() => ui.Status == "Rendez-vous annulé. Il reste dans l'historique."));
        Assert.EndsWith(" · Awa Diallo · 2030-05-03 09:30 · Contrôle · Annulé", Assert.Single(Ui.Items(list)));
    }

    [AvaloniaFact]
    public async Task Pharmacy_adds_a_medicine_and_records_entries_and_exits_by_batch()
    {
        using var ui = await Ui.StartAsAdminAsync();
        await ui.OpenAsync("Pharmacie / Stocks", "Pharmacie et stocks");
        ui.Type("Nom du médicament", "Amoxicilline");
        // Initial stock is 20; the entry with a 2020 expiry is refused, and the same entry with a
        // 2030 expiry adds 100.
        ui.Type("Stock initial (entier positif ou nul)", "20");
        ui.Type("Seuil d’alerte", "5");
        ui.Type("Unité (boîte, flacon…)", "boîte");
        ui.Type("Prix unitaire de vente (ex. 2.50)", "2.50");
        await ui.ClickAsync("Ajouter le médicament");
        Assert.True(await ui.Until(() => ui.Combo("Sélectionner un médicament").SelectedItem is not null));

        ui.Type("Numéro de lot (obligatoire pour une entrée)", "LOT-1");
        ui.Type("Date de péremption AAAA-MM-JJ (entrée)", "2020-01-01");
        ui.Type("Fournisseur (entrée)", "Pharma SA");
        ui.Type("Quantité du mouvement", "100");
        ui.Type("Coût unitaire d’achat (ex. 1.20)", "1.20");
        await ui.ClickAsync("Enregistrer le mouvement");
        Assert.StartsWith("Pour une entrée, indiquez un numéro de lot", ui.Status);
        ui.Type("Date de péremption AAAA-MM-JJ (entrée)", "2030-01-01");
        await ui.ClickAsync("Enregistrer le mouvement");
        Assert.True(await ui.Until(() => ui.Status == "Entrée de stock enregistrée."));

        // Index 1 switches to an exit; 101 exceeds the 100 in LOT-1 and is refused, 30 is
        // accepted.
        ui.Combo("Sortie de stock").SelectedIndex = 1;
        ui.Choose("Choisir un lot pour la sortie", "LOT-1");
        ui.Type("Quantité à sortir pour le mouvement", "101");
        await ui.ClickAsync("Enregistrer le mouvement");
        Assert.True(await ui.Until(() => ui.Status == "Erreur : La sortie dépasse la quantité disponible dans ce lot."));
        ui.Type("Quantité à sortir pour le mouvement", "30");
        await ui.ClickAsync("Enregistrer le mouvement");
        Assert.True(await ui.Until(() => ui.Status == "Sortie de stock enregistrée."));

        // Worked numbers: 20 initial + 100 in − 30 out = 90; LOT-1 keeps 70 and the initial 20
        // sits in a batch LEGACY-1 with no expiry. The fourth field of each movement row gives
        // type and quantity, newest first.
        Assert.Equal(["Amoxicilline · stock 90 boîte · prix 2.50 · seuil 5 · lots 2 · lots périmés 0"], Ui.Items(ui.List(0)));
        Assert.Equal(["OUT 30", "IN 100", "INITIAL 20"], Ui.Items(ui.List(1)).Select(m => m.Split(" · ")[3]));
        Assert.Equal(["LOT-1 · quantité 70 · péremption 2030-01-01 · Pharma SA", "LEGACY-1 · quantité 20 · péremption inconnue · Stock initial existant"], Ui.Items(ui.Combo("Choisir un lot pour la sortie")));
    }

    [AvaloniaFact]
    public async Task Billing_takes_a_partial_payment_and_a_refund_and_writes_their_receipts()
    {
        using var ui = await Ui.StartAsAdminAsync();
        await ui.OpenAsync("Facturation", "Facturation");
        ui.Type("Patient", "Awa Diallo");
        ui.Type("Service ou produit facturé", "Consultation");
        // Two text boxes share the placeholder "Montant": the first is the invoice amount, the
        // last the refund amount.
        ui.All<TextBox>().First(t => t.PlaceholderText == "Montant").Text = "15000";
        await ui.ClickAsync("Enregistrer la facture");
        Assert.True(await ui.Until(() => ui.Status == "Facture créée."));

        async Task PayAsync(string amount)
        {
            ui.Choose("Facture", "Facture #1");
            ui.Type("Montant payé", amount);
            await ui.ClickAsync("Enregistrer le paiement");
        }
        // 20000 exceeds the 15000 balance; 5000 is accepted and the status then lists receipt
        // paths after " : ", each of which must exist on disk.
        await PayAsync("20000");
        Assert.True(await ui.Until(() => ui.Status == "Erreur : Le paiement dépasse le solde restant de la facture."));
        await PayAsync("5000");
        Assert.True(await ui.Until(() => ui.Status.StartsWith("Paiement enregistré. Reçu texte : ")));
        Assert.All(ui.Status.Split(" : ")[1..], path => Assert.True(File.Exists(path.Split(" · ")[0]), path));

        ui.Choose("Paiement remboursable", "Paiement #1");
        ui.All<TextBox>().Last(t => t.PlaceholderText == "Montant").Text = "2000";
        ui.Type("Motif de remboursement", "Erreur de caisse");
        await ui.ClickAsync("Enregistrer le remboursement");
        Assert.True(await ui.Until(() => ui.Status.StartsWith("Remboursement enregistré. Reçu texte : ")));
        Assert.All(ui.Status.Split(" : ")[1..], path => Assert.True(File.Exists(path.Split(" · ")[0]), path));
        // Net collected is 5000 paid − 2000 refunded = 3000, so the invoice stays partly paid; the
        // total is shown in CDF with two decimals.
        Assert.Equal(["Facture #1 · Awa Diallo · Consultation · Total 15000.00 CDF · Net encaissé 3000.00 · Partiellement payée"], Ui.Items(ui.List(0)));
    }

    [AvaloniaFact]
    public async Task The_audit_log_and_dashboard_reflect_what_was_done()
    {
        using var ui = await StartWithPatientAsync();
        await ui.ClickAsync("Se déconnecter");
        await ui.SignInAsync("admin", "Mauvais-mot-de-passe");
        await ui.SignInAsync("admin", Ui.AdminPassword);
        Assert.True(await ui.Until(() => ui.Title == "Tableau de bord"));
        // The dashboard's numeric texts now show one patient and five zero counters.
        Assert.Equal(["1", "0", "0", "0", "0", "0"], ui.Texts.Where(t => t.All(char.IsDigit) && t.Length > 0));

        await ui.OpenAsync("Journal d'audit", "Journal d'audit");
        var actions = Ui.Items(ui.List(0)).Select(row => row.Split(" · ")[2]).ToList();
        // The third field of each row is the action; the expected list also pins down the order in
        // which the log shows them.
        Assert.Equal(["LOGIN_SUCCESS", "LOGIN_FAILED", "INITIAL_ADMIN_CREATED", "PATIENT_CREATED"], actions);
    }

    [AvaloniaFact]
    public async Task A_backup_is_created_and_restored_with_a_safety_copy()
    {
        using var ui = await StartWithPatientAsync();
        await ui.OpenAsync("Sauvegarde", "Sauvegarde locale");
        await ui.ClickAsync("Créer une sauvegarde maintenant");
        Assert.True(await ui.Until(() => ui.Texts.Any(t => t.StartsWith("Sauvegarde créée : "))));
        // The path is the text after the fixed prefix, and it must lie under
        // Documents/TalnoTix-Backups in the test's home folder.
        var backup = ui.Texts.Single(t => t.StartsWith("Sauvegarde créée : "))["Sauvegarde créée : ".Length..];
        Assert.StartsWith(Path.Combine(ui.Home, "Documents", "TalnoTix-Backups"), backup);

        await ui.ClickAsync("Valider et restaurer cette sauvegarde");
        // An empty path is caught before any file access, and a path that does not exist gives the
        // "introuvable" error.
        Assert.Equal("Indiquez le chemin du fichier de sauvegarde.", ui.Status);
        ui.Type("Chemin complet vers un fichier de sauvegarde .db", Path.Combine(ui.Home, "absent.db"));
        await ui.ClickAsync("Valider et restaurer cette sauvegarde");
        Assert.True(await ui.Until(() => ui.Status == "Erreur : Le fichier de sauvegarde est introuvable."));

        await Task.Delay(1100);
        ui.Type("Chemin complet vers un fichier de sauvegarde .db", backup);
        await ui.ClickAsync("Valider et restaurer cette sauvegarde");
        // After the restore the dashboard is shown again, and the status names a safety copy after
        // " : " that must exist.
        Assert.True(await ui.Until(() => ui.Status.StartsWith("Restauration terminée.")));
        Assert.Equal("Tableau de bord", ui.Title);
        Assert.True(File.Exists(ui.Status.Split(" : ")[1]));
    }
}
