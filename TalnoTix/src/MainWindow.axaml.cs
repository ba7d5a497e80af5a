/*
 * Builds three role-gated pages of the main window: pharmacy stock, local backup and invoicing,
 * plus the window's basic size and background. Each page checks CanAccess, then BeginPage clears
 * the previous content, then the database is initialized before any controls load data. Controls
 * come from the shared Field, ActionButton and Card helpers. They are handed to form-state objects
 * whose click handlers run through SafeRunAsync, so failures show in the status line. The stock
 * page also stores its controls in window fields, because the loaders and selection handlers in
 * other partial files read those fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TalnoTix.src.Domain.Entities;
using Microsoft.Data.Sqlite;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace TalnoTix;

public partial class MainWindow : Window
{
    private async Task ShowMedicinesAsync()
    {
        // The role check comes first so nothing is loaded or shown to a user without access.
        if (!CanAccess("Pharmacie / Stocks")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer la pharmacie."); return; }
        BeginPage("Pharmacie et stocks", "Suivi des lots, entrées/sorties, fournisseurs et péremptions. Les lots anciens sans date connue sont signalés comme inconnus.");
        // The database is initialized on every page build, so tables exist before any repository
        // call.
        await _database.InitializeAsync();
        // Prices are parsed later with the invariant culture, so the "2.50" example in the
        // watermark matches the only decimal separator the form accepts.
        var name = Field("Nom du médicament"); var quantity = Field("Stock initial (entier positif ou nul)"); var threshold = Field("Seuil d’alerte"); var unit = Field("Unité (boîte, flacon…)"); var price = Field("Prix unitaire de vente (ex. 2.50)");
        var medicines = new ComboBox { MinWidth = 280, PlaceholderText = "Sélectionner un médicament" };
        var operation = new ComboBox { MinWidth = 240, ItemsSource = new[] { "Entrée de stock", "Sortie de stock" }, SelectedIndex = 0 };
        var batchNumber = Field("Numéro de lot (obligatoire pour une entrée)"); var expiry = Field("Date de péremption AAAA-MM-JJ (entrée)"); var supplier = Field("Fournisseur (entrée)"); var movementQuantity = Field("Quantité du mouvement"); var unitCost = Field("Coût unitaire d’achat (ex. 1.20)"); var note = Field("Note / motif (facultatif)");
        // The batch picker starts hidden because operation starts on "Entrée de stock". It is only
        // meant for withdrawals, which draw from an existing batch.
        var batches = new ComboBox { MinWidth = 280, PlaceholderText = "Choisir un lot pour la sortie", IsVisible = false };
        // Visibility starts in the "Entrée de stock" state to match SelectedIndex 0, before any
        // SelectionChanged event has run.
        batchNumber.IsVisible = expiry.IsVisible = supplier.IsVisible = unitCost.IsVisible = true;
        var list = new ListBox { MinHeight = 240 };
        var movementList = new ListBox { MinHeight = 180 };
        // The form state gets the same control instances that the next line stores in window
        // fields. The form reads them to validate and save, while LoadStockAsync and the batch
        // loaders fill them.
        var form = _medicineForm = new MedicineFormState { window = this, name = name, quantity = quantity, threshold = threshold, unit = unit, price = price, medicines = medicines, operation = operation, batchNumber = batchNumber, expiry = expiry, supplier = supplier, batches = batches, movementQuantity = movementQuantity, unitCost = unitCost, note = note };
        (this.medicines, this.list, this.movementList, this.batches, this.operation, this.batchNumber, this.supplier, this.unitCost, this.expiry) = (medicines, list, movementList, batches, operation, batchNumber, supplier, unitCost, expiry);
        // Choosing another medicine reloads its batches, so the withdrawal picker only offers
        // batches of that medicine.
        medicines.SelectionChanged += OnMedicineSelectionChanged;
        // Only the exact "Sortie de stock" label counts as an exit here. With the two fixed items
        // this agrees with RecordStockMovementAsync, which treats anything but "Entrée de stock"
        // as a withdrawal.
        operation.SelectionChanged += (_, _) =>
        {
            // An exit needs only a batch and a quantity, so the receiving-only fields are hidden.
            // The movement quantity is cleared so a value typed for one operation is not reused
            // for the other.
            var sortie = operation.SelectedItem?.ToString() == "Sortie de stock"; batchNumber.IsVisible = expiry.IsVisible = supplier.IsVisible = unitCost.IsVisible = !sortie; batches.IsVisible = sortie; movementQuantity.PlaceholderText = UiText.T(sortie ? "Quantité à sortir pour le mouvement" : "Quantité du mouvement");
            // Resetting the batch selection forces a fresh choice after switching operation.
            movementQuantity.Text = ""; batches.SelectedIndex = -1;
        };
        var addButton = ActionButton("Ajouter le médicament");
        // Both buttons end up in SafeRunAsync. The add button wraps AddMedicineAsync in a lambda,
        // while the move button uses the form state's own async void handler.
        addButton.Click += async (_, _) => await SafeRunAsync(form.AddMedicineAsync);
        var moveButton = ActionButton("Enregistrer le mouvement", false);
        moveButton.Click += form.OnRecordStockMovementClick;
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Ajouter un médicament"), name, quantity, threshold, unit, price, addButton, new TextBlock { Text = UiText.T("Un stock initial déjà connu est conservé, mais sa date de péremption reste inconnue jusqu'à un inventaire physique."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#6B7280") } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Entrées et sorties de stock"), medicines, operation, batchNumber, expiry, supplier, batches, movementQuantity, unitCost, note, moveButton } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Stock, seuils et lots périmés"), list } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Historique des mouvements de stock"), movementList } }));
        // This is set again after the controls are placed so the visibility state matches the
        // first operation.
        operation.SelectedIndex = 0;
        // With no id to keep, LoadStockAsync selects the first medicine if there is one. It then
        // fills the stock list, the movement history and that medicine's batches.
        await LoadStockAsync();
    }

    private async Task ShowBackupAsync()
    {
        if (!CanAccess("Sauvegarde")) { BeginPage("Accès refusé", "Seul un administrateur peut sauvegarder ou restaurer la base."); return; }
        BeginPage("Sauvegarde locale", "Créez une copie ou restaurez une sauvegarde SQLite. Une sauvegarde contient des données sensibles.");
        await _database.InitializeAsync();
        // This folder is only display text. The path actually used is the one CreateBackupAsync
        // returns, which is shown in a new card after each backup.
        var info = new TextBlock { Text = UiText.T("Les sauvegardes sont créées dans Documents/TalnoTix-Backups."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#374151") };
        var create = ActionButton("Créer une sauvegarde maintenant");
        // A new BackupFormState is made on every visit. Its restorePath is assigned before the
        // page is shown, so the restore handler never sees the null placeholder.
        var backup = new BackupFormState { window = this };
        create.Click += backup.OnCreateBackupClick;
        var restorePath = Field("Chemin complet vers un fichier de sauvegarde .db");
        var restore = ActionButton("Valider et restaurer cette sauvegarde", false);
        backup.restorePath = restorePath;
        restore.Click += backup.OnRestoreBackupClick;
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Créer une sauvegarde"), info, new Border { Background = Brush("#FFF7D6"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = new TextBlock { Text = UiText.T("Les sauvegardes ne sont pas chiffrées. Ne les transmettez pas et n'utilisez pas de vrais dossiers médicaux avant la mise en place des protections nécessaires."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#5B4300") } }, create } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Restaurer une sauvegarde"), new TextBlock { Text = UiText.T("La base choisie sera vérifiée avant restauration. L'application créera d'abord une copie de sécurité de la base actuelle."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#374151") }, restorePath, restore } }));
    }

    private async Task ShowInvoicesAsync()
    {
        if (!CanAccess("Facturation")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer la facturation."); return; }
        BeginPage("Facturation", "Suivi simple des factures et enregistrement des paiements. Les règles fiscales doivent être configurées pour chaque pays.");
        await _database.InitializeAsync();
        // Billing builds the whole invoicing card. This method only adds the access check and the
        // database initialization in front of it.
        _content.Children.Add(Billing());
    }

    /// <summary>
    /// With loadXaml false the method returns before setting anything, so the window keeps its
    /// defaults. The background is bound to the "PageBackground" resource rather than copied, so it
    /// follows later changes to that resource.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (!loadXaml) return;
        Title = "TalnoTix";
        Width = 1200;
        Height = 780;
        MinWidth = 820;
        MinHeight = 600;
        this[!BackgroundProperty] = new DynamicResourceExtension("PageBackground");
    }
}
