/*
 * Translates French user-interface text into English when English is the selected language, and
 * keeps one process-wide language setting. SetLanguage stores the choice, always normalised to
 * either "en" or "fr". T is called with the French wording itself, which serves as both the lookup
 * key and the fallback. T returns the English entry only in English mode and only when that exact
 * French string is listed; in every other case the French text comes back unchanged. The setting
 * is static, so a change affects every later T call, but strings already returned stay in the
 * language they were fetched in.
 */
using System;
using System.Collections.Generic;

namespace TalnoTix;

/// <summary>
/// Static, so there are no instances: Language and the English table belong to the type and are
/// shared by every caller in the process. The field initializers run before the first static field
/// is read, so Language starts as "fr" and T finds a filled table on its first call.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Defaults to "fr", so the interface starts in French until SetLanguage is called. The setter
    /// is private and SetLanguage is its only writer, which only ever stores "en" or "fr". The
    /// property therefore never holds another value such as "EN" or "de", even if one was passed
    /// in.
    /// </summary>
    public static string Language { get; private set; } = "fr";
    /// <summary>
    /// An exact, case-sensitive comparison is enough because SetLanguage writes a lowercase "en"
    /// after its case-insensitive check. Any other value, which can only be "fr", counts as French,
    /// and T then skips the dictionary entirely.
    /// </summary>
    public static bool IsEnglish => Language == "en";

    /// <summary>
    /// Maps any input to one of the two supported codes; there is no error path for an unsupported
    /// language. Examples: "en", "EN" and "En" give "en", while "fr", "de" and null give "fr".
    /// string.Equals returns false for a null argument rather than throwing.
    /// </summary>
    public static void SetLanguage(string language)
    {
        // OrdinalIgnoreCase compares characters without culture rules and ignores only case. The
        // input is not trimmed, so " en" or "en-US" does not match and falls back to French.
        // Writing the literal "en" rather than the input keeps the stored value lowercase.
        Language = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "fr";
    }

    /// <summary>
    /// The argument is the French wording itself, not a separate key, so callers pass the French
    /// text they want shown and get back either that text or its English version. The lookup is
    /// ordinal, so the key must match character for character. Accents, case, punctuation, the
    /// space before a French colon, the embedded line break and the kind of apostrophe all count: ’
    /// in "Vue d’ensemble" and ' in "Nom d'utilisateur" must be passed exactly as they appear in
    /// the table.
    /// </summary>
    public static string T(string frenchText)
    {
        // The && short-circuits, so in French mode the table is never consulted and the input is
        // returned as is, null included. In English mode the input goes to TryGetValue, which
        // throws ArgumentNullException for a null key. Traced in English mode: T("Facturation")
        // returns "Billing"; T("Patients") returns "Patients" because that entry maps to itself;
        // T("facturation") returns "facturation" because the lowercase key is not listed;
        // T("Erreur : ") returns "Error: ", which drops the space that French typography puts
        // before the colon.
        return IsEnglish && English.TryGetValue(frenchText, out var translated)
            ? translated
            : frenchText;
    }

    /// <summary>
    /// Keys are the exact French strings and values are their English display text.
    /// StringComparer.Ordinal matches character by character, with no culture or case folding. Some
    /// entries map a word to itself, such as "Patients", "Audit" and "Date", which gives the same
    /// result as leaving them out; "Français" stays "Français" so each language name keeps its own
    /// spelling. Two keys can share one value: "Créer une facture" and "Créer la facture" both give
    /// "Create invoice". The initializer uses the indexer, so a repeated key would overwrite the
    /// earlier entry instead of throwing. readonly fixes only the reference, but nothing in the
    /// class changes entries after initialization.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["Français"] = "Français",
        ["English"] = "English",
        ["Langue"] = "Language",
        ["Utilisateurs"] = "Users",
        ["Patients"] = "Patients",
        ["Consultations"] = "Consultations",
        ["Audit"] = "Audit",
        ["Nom d'utilisateur"] = "Username",
        ["Mot de passe"] = "Password",
        ["Confirmer le mot de passe"] = "Confirm password",
        ["Créer l'administrateur"] = "Create administrator",
        ["Se connecter"] = "Sign in",
        ["Première configuration — créez le compte administrateur."] = "First-time setup — create the administrator account.",
        ["Connectez-vous pour accéder aux modules hospitaliers."] = "Sign in to access the hospital modules.",
        ["Les mots de passe ne correspondent pas."] = "Passwords do not match.",
        ["Identifiants incorrects ou compte désactivé."] = "Incorrect credentials or account disabled.",
        ["Impossible d'initialiser la connexion : "] = "Unable to initialize sign-in: ",
        ["GESTION HOSPITALIÈRE"] = "HOSPITAL MANAGEMENT",
        ["Tableau de bord"] = "Dashboard",
        ["Rendez-vous"] = "Appointments",
        ["Pharmacie / Stocks"] = "Pharmacy / Inventory",
        ["Facturation"] = "Billing",
        ["Journal d'audit"] = "Audit log",
        ["Sauvegarde"] = "Backup",
        ["Se déconnecter"] = "Sign out",
        ["Prototype local\nDonnées enregistrées sur cet appareil"] = "Local prototype\nData stored on this device",
        ["Erreur : "] = "Error: ",
        ["Accès refusé"] = "Access denied",
        ["Seul un administrateur peut consulter le journal d'audit."] = "Only an administrator can view the audit log.",
        ["Historique local des opérations métier et des événements de sécurité. Les informations médicales détaillées ne sont pas copiées dans ce journal."] = "Local history of business operations and security events. Detailed medical information is not copied to this log.",
        ["Dernières opérations"] = "Latest activity",
        ["Le journal est local. Il ne remplace pas une stratégie de conservation, de sauvegarde et de protection contre la falsification."] = "This log is stored locally. It does not replace a retention, backup, or tamper-protection policy.",
        ["Seul un administrateur peut gérer les comptes utilisateurs."] = "Only an administrator can manage user accounts.",
        ["Création de comptes et attribution de rôles. Utilisez des comptes nominatifs et des mots de passe uniques."] = "Create accounts and assign roles. Use individual accounts and unique passwords.",
        ["Mot de passe (12 caractères minimum)"] = "Password (at least 12 characters)",
        ["Créer le compte"] = "Create account",
        ["Renseignez le nom d'utilisateur, le mot de passe et le rôle."] = "Enter a username, password, and role.",
        ["Compte utilisateur créé."] = "User account created.",
        ["Créer un compte utilisateur"] = "Create a user account",
        ["Le mot de passe doit contenir au moins 12 caractères. Les comptes sont créés actifs."] = "Passwords must contain at least 12 characters. New accounts are active.",
        ["Comptes enregistrés"] = "Registered accounts",
        ["Veuillez vous connecter."] = "Please sign in.",
        ["Vue d’ensemble — les données affichées proviennent de la base locale."] = "Overview — the displayed data comes from the local database.",
        ["Médicaments"] = "Medicines",
        ["Factures"] = "Invoices",
        ["Alertes stock"] = "Low-stock alerts",
        ["Bienvenue sur TalnoTix"] = "Welcome to TalnoTix",
        ["Gérez les informations administratives de votre établissement depuis une interface simple."] = "Manage your facility's administrative information through a simple interface.",
        ["Important : prototype non certifié. N’y saisissez pas de données médicales réelles avant validation de la sécurité et des sauvegardes."] = "Important: this is an unverified prototype. Do not enter real medical data until security and backups have been reviewed.",
        ["Votre rôle ne permet pas de gérer les patients."] = "Your role does not allow you to manage patients.",
        ["Créer, rechercher et modifier les dossiers administratifs de démonstration."] = "Create, search, and edit demonstration administrative records.",
        ["Nom complet *"] = "Full name *",
        ["Téléphone"] = "Phone",
        ["Date de naissance (AAAA-MM-JJ)"] = "Date of birth (YYYY-MM-DD)",
        ["Sexe (optionnel)"] = "Sex (optional)",
        ["Notes administratives (optionnel)"] = "Administrative notes (optional)",
        ["Rechercher par nom ou téléphone"] = "Search by name or phone",
        ["Enregistrer le patient"] = "Save patient",
        ["Le nom est obligatoire et ne doit pas dépasser 150 caractères."] = "Name is required and must not exceed 150 characters.",
        ["Le numéro de téléphone ne doit pas dépasser 30 caractères."] = "Phone number must not exceed 30 characters.",
        ["Date de naissance invalide. Utilisez AAAA-MM-JJ et une date non future."] = "Invalid date of birth. Use YYYY-MM-DD and a date that is not in the future.",
        ["Patient enregistré dans la base locale."] = "Patient saved to the local database.",
        ["Nouveau / Effacer"] = "New / Clear",
        ["Fiche patient"] = "Patient details",
        ["Dossiers enregistrés"] = "Saved records",
        ["Votre rôle ne permet pas de gérer les rendez-vous."] = "Your role does not allow you to manage appointments.",
        ["Planification, modification, suivi du statut et annulation des rendez-vous."] = "Schedule, edit, track, and cancel appointments.",
        ["Sélectionner un patient"] = "Select a patient",
        ["Date et heure (AAAA-MM-JJ HH:MM)"] = "Date and time (YYYY-MM-DD HH:MM)",
        ["Motif du rendez-vous (250 caractères maximum)"] = "Appointment reason (maximum 250 characters)",
        ["Planifié"] = "Scheduled",
        ["Confirmé"] = "Confirmed",
        ["Arrivé"] = "Arrived",
        ["Terminé"] = "Completed",
        ["Annulé"] = "Cancelled",
        ["Sélectionnez un patient et indiquez la date."] = "Select a patient and enter the date.",
        ["Date invalide. Format attendu : AAAA-MM-JJ HH:MM."] = "Invalid date. Expected format: YYYY-MM-DD HH:MM.",
        ["Le motif ne doit pas dépasser 250 caractères."] = "Reason must not exceed 250 characters.",
        ["Ajouter le rendez-vous"] = "Add appointment",
        ["Ce patient possède déjà un rendez-vous actif à cette date et heure."] = "This patient already has an active appointment at this date and time.",
        ["Rendez-vous ajouté."] = "Appointment added.",
        ["Enregistrer les modifications"] = "Save changes",
        ["Sélectionnez un rendez-vous dans la liste avant de le modifier."] = "Select an appointment from the list before editing it.",
        ["Un autre rendez-vous actif existe déjà pour ce patient à cette date et heure."] = "Another active appointment already exists for this patient at this date and time.",
        ["Rendez-vous modifié."] = "Appointment updated.",
        ["Annuler le rendez-vous"] = "Cancel appointment",
        ["Sélectionnez un rendez-vous à annuler."] = "Select an appointment to cancel.",
        ["Rendez-vous annulé. Il reste dans l'historique."] = "Appointment cancelled. It remains in the history.",
        ["Votre rôle ne permet pas de gérer les consultations."] = "Your role does not allow you to manage consultations.",
        ["Enregistrement administratif des consultations. Les décisions médicales doivent rester sous responsabilité d’un professionnel."] = "Administrative consultation records. Medical decisions must remain the responsibility of a qualified professional.",
        ["Professionnel de santé"] = "Healthcare professional",
        ["Résumé / motif de consultation"] = "Summary / reason for consultation",
        ["Patient introuvable"] = "Patient not found",
        ["Enregistrer la consultation"] = "Save consultation",
        ["Le professionnel de santé et le résumé sont obligatoires."] = "The healthcare professional and summary are required.",
        ["La session utilisateur a expiré. Reconnectez-vous."] = "Your session has expired. Please sign in again.",
        ["Consultation enregistrée."] = "Consultation saved.",
        ["Nouvelle consultation"] = "New consultation",
        ["Historique des consultations"] = "Consultation history",
        ["Votre rôle ne permet pas de gérer la pharmacie."] = "Your role does not allow you to manage pharmacy operations.",
        ["Pharmacie et stocks"] = "Pharmacy and inventory",
        ["Suivi des lots, entrées/sorties, fournisseurs et péremptions. Les lots anciens sans date connue sont signalés comme inconnus."] = "Track batches, stock movements, suppliers, and expiry dates. Older batches with unknown dates are marked as unknown.",
        ["Nom du médicament"] = "Medicine name",
        ["Stock initial (entier positif ou nul)"] = "Initial stock (whole number, zero or greater)",
        ["Seuil d’alerte"] = "Alert threshold",
        ["Unité (boîte, flacon…)"] = "Unit (box, bottle…)",
        ["Prix unitaire de vente (ex. 2.50)"] = "Unit sale price (e.g. 2.50)",
        ["Sélectionner un médicament"] = "Select a medicine",
        ["Entrée de stock"] = "Stock in",
        ["Sortie de stock"] = "Stock out",
        ["Numéro de lot (obligatoire pour une entrée)"] = "Batch number (required for stock in)",
        ["Date de péremption AAAA-MM-JJ (entrée)"] = "Expiry date YYYY-MM-DD (stock in)",
        ["Fournisseur (entrée)"] = "Supplier (stock in)",
        ["Quantité du mouvement"] = "Movement quantity",
        ["Coût unitaire d’achat (ex. 1.20)"] = "Unit purchase cost (e.g. 1.20)",
        ["Note / motif (facultatif)"] = "Note / reason (optional)",
        ["Choisir un lot pour la sortie"] = "Choose a batch for stock out",
        ["Ajouter le médicament"] = "Add medicine",
        ["Renseignez le nom, des quantités positives et un prix valide (point décimal)."] = "Enter a name, non-negative quantities, and a valid price (use a decimal point).",
        ["Le nom du médicament ou l'unité est trop long."] = "The medicine name or unit is too long.",
        ["Médicament ajouté."] = "Medicine added.",
        ["Enregistrer le mouvement"] = "Save stock movement",
        ["Sélectionnez un médicament et une quantité entière positive."] = "Select a medicine and enter a positive whole-number quantity.",
        ["La note ne doit pas dépasser 250 caractères."] = "The note must not exceed 250 characters.",
        ["Pour une entrée, indiquez un numéro de lot (100 caractères maximum) et une péremption valide non passée (AAAA-MM-JJ)."] = "For stock in, enter a batch number (maximum 100 characters) and a valid expiry date that has not passed (YYYY-MM-DD).",
        ["Le fournisseur est limité à 150 caractères et le coût doit être un nombre positif ou nul (point décimal)."] = "Supplier must be 150 characters or fewer and cost must be a non-negative number (use a decimal point).",
        ["Sélectionnez le lot dont vous souhaitez retirer du stock."] = "Select the batch from which you want to remove stock.",
        ["Entrée de stock enregistrée."] = "Stock-in movement saved.",
        ["Sortie de stock enregistrée."] = "Stock-out movement saved.",
        ["Ajouter un médicament"] = "Add a medicine",
        ["Un stock initial déjà connu est conservé, mais sa date de péremption reste inconnue jusqu'à un inventaire physique."] = "Existing opening stock is retained, but its expiry date remains unknown until a physical inventory.",
        ["Entrées et sorties de stock"] = "Stock movements",
        ["Stock, seuils et lots périmés"] = "Stock, thresholds, and expired batches",
        ["Historique des mouvements de stock"] = "Stock movement history",
        ["Seul un administrateur peut sauvegarder ou restaurer la base."] = "Only an administrator can back up or restore the database.",
        ["Sauvegarde locale"] = "Local backup",
        ["Créez une copie ou restaurez une sauvegarde SQLite. Une sauvegarde contient des données sensibles."] = "Create a copy or restore a SQLite backup. Backups contain sensitive data.",
        ["Les sauvegardes sont créées dans Documents/TalnoTix-Backups."] = "Backups are saved in Documents/TalnoTix-Backups.",
        ["Créer une sauvegarde maintenant"] = "Create backup now",
        ["Sauvegarde créée. Protégez ce fichier contre tout accès non autorisé."] = "Backup created. Protect this file from unauthorized access.",
        ["Chemin complet vers un fichier de sauvegarde .db"] = "Full path to a .db backup file",
        ["Valider et restaurer cette sauvegarde"] = "Validate and restore this backup",
        ["Indiquez le chemin du fichier de sauvegarde."] = "Enter the path to the backup file.",
        ["Restauration terminée. Une copie de sécurité de l'ancienne base a été créée : "] = "Restore complete. A safety copy of the previous database was created: ",
        ["Les sauvegardes ne sont pas chiffrées. Ne les transmettez pas et n'utilisez pas de vrais dossiers médicaux avant la mise en place des protections nécessaires."] = "Backups are not encrypted. Do not share them or use real medical records until appropriate safeguards are in place.",
        ["Restaurer une sauvegarde"] = "Restore a backup",
        ["La base choisie sera vérifiée avant restauration. L'application créera d'abord une copie de sécurité de la base actuelle."] = "The selected database will be checked before restoration. The application will first create a safety copy of the current database.",
        ["Votre rôle ne permet pas de gérer la facturation."] = "Your role does not allow you to manage billing.",
        ["Suivi simple des factures et enregistrement des paiements. Les règles fiscales doivent être configurées pour chaque pays."] = "Basic invoice tracking and payment recording. Tax rules must be configured for each country.",
        ["Nom du patient"] = "Patient name",
        ["Description"] = "Description",
        ["Montant total"] = "Total amount",
        ["Patient"] = "Patient",
        ["Enregistrer"] = "Save",
        ["Rechercher"] = "Search",
        ["Fermer"] = "Close",
        ["Annuler"] = "Cancel",
        ["Confirmer"] = "Confirm",
        ["Oui"] = "Yes",
        ["Non"] = "No",
        ["Modifier"] = "Edit",
        ["Supprimer"] = "Delete",
        ["Montant"] = "Amount",
        ["Mode de paiement"] = "Payment method",
        ["Statut"] = "Status",
        ["Date"] = "Date",
        ["Notes"] = "Notes",
        ["Rôle"] = "Role",
        ["Actif"] = "Active",
        ["Désactivé"] = "Disabled",
        ["Créer une facture"] = "Create invoice",
        ["Enregistrer le paiement"] = "Record payment",
        ["Remboursement"] = "Refund",
        ["Aucun résultat"] = "No results",
        ["Chargement…"] = "Loading…",
        ["Devise (ex. XOF, XAF, CDF)"] = "Currency (e.g. XOF, XAF, CDF)",
        ["Montant du paiement"] = "Payment amount",
        ["Montant du remboursement"] = "Refund amount",
        ["Motif du remboursement (obligatoire)"] = "Refund reason (required)",
        ["Créer la facture"] = "Create invoice",
        ["Le patient, un montant positif et la devise sont obligatoires. Utilisez le point pour les décimales."] = "Patient, a positive amount, and currency are required. Use a period for decimals.",
        ["La devise doit être un code de trois lettres, par exemple XOF, XAF ou CDF."] = "Currency must be a three-letter code, such as XOF, XAF, or CDF.",
        ["Le nom du patient ou la description est trop long."] = "Patient name or description is too long.",
        ["Facture créée."] = "Invoice created.",
        ["Sélectionnez une facture, un montant positif et un moyen de paiement."] = "Select an invoice, a positive amount, and a payment method.",
        ["Paiement enregistré. Reçu texte : "] = "Payment recorded. Text receipt: ",
        ["Paiement enregistré, mais le reçu n'a pas pu être créé : "] = "Payment recorded, but the receipt could not be created: ",
        ["Enregistrer le remboursement"] = "Record refund",
        ["Sélectionnez un paiement, un montant positif, un moyen et un motif de remboursement."] = "Select a payment, a positive amount, a method, and a refund reason.",
        ["Le motif du remboursement ne doit pas dépasser 250 caractères."] = "Refund reason must not exceed 250 characters.",
        ["Remboursement enregistré. Reçu texte : "] = "Refund recorded. Text receipt: ",
        ["Remboursement enregistré, mais le reçu n'a pas pu être créé : "] = "Refund recorded, but the receipt could not be created: ",
        ["Nouvelle facture"] = "New invoice",
        ["Enregistrer un paiement"] = "Record a payment",
        ["Rembourser un paiement"] = "Refund a payment",
        ["Factures et montants nets encaissés"] = "Invoices and net amounts collected",
        ["Rendez-vous enregistrés"] = "Saved appointments",
        ["Médecin"] = "Doctor",
        ["Plainte principale"] = "Chief complaint",
        ["Notes de triage"] = "Triage notes",
        ["Constantes vitales"] = "Vital signs",
        ["Créer une sauvegarde"] = "Create backup",
        ["Sauvegarde créée : "] = "Backup created: "
    };
}
