using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TalnoTix.Application;
using TalnoTix.Infrastructure;
using TalnoTix.src.Domain.Entities;
using DomainPatientRow = TalnoTix.src.Domain.Entities.Patient;
using DomainAppointmentRow = TalnoTix.src.Domain.Entities.Appointment;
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
        var name = Field("Nom du médicament"); var quantity = Field("Stock initial (entier positif ou nul)"); var threshold = Field("Seuil d’alerte"); var unit = Field("Unité (boîte, flacon…)"); var price = Field("Prix unitaire de vente (ex. 2.50)");
        var medicines = new ComboBox { MinWidth = 280, PlaceholderText = "Sélectionner un médicament" };
        var operation = new ComboBox { MinWidth = 240, ItemsSource = new[] { "Entrée de stock", "Sortie de stock" }, SelectedIndex = 0 };
        var batchNumber = Field("Numéro de lot (obligatoire pour une entrée)"); var expiry = Field("Date de péremption AAAA-MM-JJ (entrée)"); var supplier = Field("Fournisseur (entrée)"); var movementQuantity = Field("Quantité du mouvement"); var unitCost = Field("Coût unitaire d’achat (ex. 1.20)"); var note = Field("Note / motif (facultatif)");
        var batches = new ComboBox { MinWidth = 280, PlaceholderText = "Choisir un lot pour la sortie", IsVisible = false };
        // Visibility starts in the "Entrée de stock" state to match SelectedIndex 0, before any
        // SelectionChanged event has run.
        batchNumber.IsVisible = expiry.IsVisible = supplier.IsVisible = unitCost.IsVisible = true;
        var list = new ListBox { MinHeight = 240 };
        var movementList = new ListBox { MinHeight = 180 };
        medicines.SelectionChanged += async (_, _) =>
        {
            if (medicines.SelectedItem is string selectedName)
            {
                // The whole catalogue is reloaded on every selection so the form reflects the
                // stored values and not a cached copy. If no match is found, defaults of 10 and
                // "boîte" are filled in.
                var medicine = (await _medicines.GetAllAsync()).FirstOrDefault(item => item.Name == selectedName);
                name.Text = medicine?.Name ?? "";
                // The quantity field is cleared because on this form it only sets the initial
                // stock of a new medicine, never the stock of an existing one.
                quantity.Text = "";
                threshold.Text = medicine?.AlertThreshold.ToString() ?? "10";
                unit.Text = medicine?.Unit ?? "boîte";
                price.Text = medicine?.UnitPrice.ToString() ?? "";
                // Only batches with stock left are offered for an exit, ordered by expiry so the
                // earliest-expiring batch is listed first. Null expiry dates sort ahead of all
                // dated ones under OrderBy.
                if (medicine is not null) batches.ItemsSource = (await _medicines.GetBatchesAsync(medicine.Id)).Where(batch => batch.Quantity > 0).OrderBy(batch => batch.ExpiryDate).Select(batch => $"{batch.Id} · {batch.BatchNumber} · reste {batch.Quantity} · {(batch.ExpiryDate?.ToString("dd/MM/yyyy") ?? "péremption inconnue")}").ToList();
            }
        };
        operation.SelectionChanged += (_, _) =>
        {
            // An exit needs only a batch and a quantity, so the receiving-only fields are hidden.
            // Quantities are cleared so a value typed for one operation is not reused for the
            // other.
            var sortie = operation.SelectedItem?.ToString() == "Sortie de stock"; batchNumber.IsVisible = expiry.IsVisible = supplier.IsVisible = unitCost.IsVisible = !sortie; batches.IsVisible = sortie; quantity.PlaceholderText = sortie ? "Quantité à sortir pour le mouvement" : "Stock initial (entier positif ou nul)";
            // Resetting the batch selection forces a fresh choice after switching operation.
            quantity.Text = ""; movementQuantity.Text = ""; batches.SelectedIndex = -1;
        };
        var addButton = ActionButton("Ajouter le médicament");
        addButton.Click += async (_, _) =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new DomainValidationException("Le nom du médicament est obligatoire.");
                if (!int.TryParse(quantity.Text, out var initialQuantity) || initialQuantity < 0) throw new DomainValidationException("Le stock initial doit être un entier nul ou positif.");
                if (!int.TryParse(threshold.Text, out var alert) || alert < 1) throw new DomainValidationException("Le seuil d'alerte doit être au moins 1.");
                if (string.IsNullOrWhiteSpace(unit.Text)) throw new DomainValidationException("L'unité du médicament est obligatoire.");
                if (!decimal.TryParse(price.Text, out var unitPrice) || unitPrice < 0) throw new DomainValidationException("Le prix unitaire doit être un nombre nul ou positif.");
                var medicine = await _medicines.GetAllAsync();
                // The duplicate check trims and ignores case, so "Paracétamol " and "paracétamol"
                // count as the same medicine. Selection elsewhere matches names exactly.
                if (medicine.Any(item => string.Equals(item.Name, name.Text.Trim(), StringComparison.OrdinalIgnoreCase))) throw new DomainValidationException("Ce médicament existe déjà. Sélectionnez-le pour ajouter un lot ou mettre à jour son prix/seuil.");
                var newMedicine = new Medicine(name.Text, alert, unit.Text, unitPrice);
                await _medicines.UpsertAsync(newMedicine);
                // The initial stock is written as a Receiving movement with no batch, so its
                // expiry stays unknown. It is recorded even when the quantity is 0.
                await _medicines.AddMovementAsync(new StockMovement(null, newMedicine.Id, MovementType.Receiving, initialQuantity, string.IsNullOrWhiteSpace(note.Text) ? "stock initial enregistré" : note.Text.Trim()));
                await _audit.WriteAsync(_login.CurrentUser!, "medicine_added", nameof(Medicine), newMedicine.Id, $"quantité initiale {initialQuantity}");
                // Setting SelectedItem before the page is rebuilt raises SelectionChanged on this
                // instance only. ShowMedicinesAsync then builds new controls, so this selection is
                // not kept.
                quantity.Text = threshold.Text = unit.Text = price.Text = note.Text = ""; medicines.SelectedItem = newMedicine.Name;
                // The page is rebuilt from scratch after saving so lists and combos show the new
                // data.
                NotifyWorkflow("Médicament ajouté", "Le médicament, son seuil, son prix et son stock initial sont enregistrés."); await ShowMedicinesAsync();
            }
            catch (Exception exception) { SetError(exception.Message); }
        };
        var moveButton = ActionButton("Enregistrer le mouvement", false);
        moveButton.Click += async (_, _) =>
        {
            try
            {
                if (medicines.SelectedItem is not string selectedName) throw new DomainValidationException("Sélectionnez un médicament.");
                if (!int.TryParse(movementQuantity.Text, out var movementQuantityValue) || movementQuantityValue < 1) throw new DomainValidationException("La quantité d’un mouvement doit être supérieure à 0.");
                var catalogue = await _medicines.GetAllAsync();
                // Lookup is by exact name. Single throws if the catalogue no longer holds that
                // name or holds it twice.
                var medicine = catalogue.Single(item => item.Name == selectedName);
                if (operation.SelectedItem?.ToString() == "Entrée de stock")
                {
                    if (string.IsNullOrWhiteSpace(batchNumber.Text)) throw new DomainValidationException("Le numéro de lot est obligatoire.");
                    // A blank field or the word "inconnue" (any case) records the batch with no
                    // expiry, so it is listed as "péremption inconnue". Any other text must be
                    // exactly yyyy-MM-dd. ParseExact throws FormatException otherwise, and its
                    // message goes to SetError instead of a DomainValidationException.
                    var parsedExpiry = string.IsNullOrWhiteSpace(expiry.Text) ? (DateOnly?)null : string.Equals(expiry.Text.Trim(), "inconnue", StringComparison.OrdinalIgnoreCase) ? null : DateOnly.ParseExact(expiry.Text, "yyyy-MM-dd");
                    if (!decimal.TryParse(unitCost.Text, out var cost) || cost < 0) throw new DomainValidationException("Le coût unitaire doit être un nombre nul ou positif.");
                    await _medicines.AddMovementAsync(new StockMovement(null, medicine.Id, MovementType.Receiving, movementQuantityValue, note.Text, batchNumber.Text, parsedExpiry, supplier.Text, cost));
                }
                else
                {
                    if (batches.SelectedItem is not string selectedBatch) throw new DomainValidationException("Choisissez un lot à sortir.");
                    // The batch combo shows "{Id} · {BatchNumber} · …", so the selected text is
                    // matched back to a batch by its leading Id plus separator. Single throws if
                    // no batch or more than one batch matches, and that lands in the SetError
                    // catch.
                    var outgoingBatch = (await _medicines.GetBatchesAsync(medicine.Id)).Single(batch => selectedBatch.StartsWith($"{batch.Id} · ", StringComparison.Ordinal));
                    await _medicines.AddMovementAsync(new StockMovement(outgoingBatch.Id, medicine.Id, MovementType.Dispensing, movementQuantityValue, note.Text));
                }
                await _audit.WriteAsync(_login.CurrentUser!, "medicine_movement", nameof(Medicine), medicine.Id, operation.SelectedItem?.ToString() ?? "Mouvement");
                NotifyWorkflow("Stock mis à jour", "Le mouvement de stock a été enregistré."); await ShowMedicinesAsync();
            }
            catch (Exception exception) { SetError(exception.Message); }
        };
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Ajouter un médicament"), name, quantity, threshold, unit, price, addButton, new TextBlock { Text = UiText.T("Un stock initial déjà connu est conservé, mais sa date de péremption reste inconnue jusqu'à un inventaire physique."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#6B7280") } } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Entrées et sorties de stock"), medicines, operation, batchNumber, expiry, supplier, batches, movementQuantity, unitCost, note, moveButton } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Stock, seuils et lots périmés"), list } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Historique des mouvements de stock"), movementList } }));
        // This is set again after the controls are placed so the visibility state matches the
        // first operation.
        operation.SelectedIndex = 0;
        await ReloadAsync();
    }

    private async Task ShowBackupAsync()
    {
        if (!CanAccess("Sauvegarde")) { BeginPage("Accès refusé", "Seul un administrateur peut sauvegarder ou restaurer la base."); return; }
        BeginPage("Sauvegarde locale", "Créez une copie ou restaurez une sauvegarde SQLite. Une sauvegarde contient des données sensibles.");
        await _database.InitializeAsync();
        var info = new TextBlock { Text = UiText.T("Les sauvegardes sont créées dans Documents/TalnoTix-Backups."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#374151") };
        var create = ActionButton("Créer une sauvegarde maintenant");
        // The backup file path is kept in the audit metadata so each backup can be traced to the
        // user who made it.
        create.Click += async (_, _) => { try { var path = await new BackupService(_database).CreateAsync(); await _audit.WriteAsync(_login.CurrentUser!, "backup_created", nameof(HospitalDatabase), metadata: path); NotifyWorkflow("Sauvegarde créée", path); } catch (Exception exception) { SetError(exception.Message); } };
        var restorePath = Field("Chemin complet vers un fichier de sauvegarde .db");
        var restore = ActionButton("Valider et restaurer cette sauvegarde", false);
        // The restore service returns the path of the safety copy of the current database, and
        // that path is what the user is shown. The audit entry records the source path that was
        // typed.
        restore.Click += async (_, _) => { try { var safetyPath = await new SecureRestoreService(_database).RestoreAsync(restorePath.Text ?? "", _login.CurrentUser!); await _audit.WriteAsync(_login.CurrentUser!, "backup_restored", nameof(HospitalDatabase), metadata: restorePath.Text); NotifyWorkflow("Sauvegarde restaurée", safetyPath); } catch (Exception exception) { SetError(exception.Message); } };
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Créer une sauvegarde"), info, new Border { Background = Brush("#FFF7D6"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = new TextBlock { Text = UiText.T("Les sauvegardes ne sont pas chiffrées. Ne les transmettez pas et n'utilisez pas de vrais dossiers médicaux avant la mise en place des protections nécessaires."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#5B4300") } }, create } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Restaurer une sauvegarde"), new TextBlock { Text = UiText.T("La base choisie sera vérifiée avant restauration. L'application créera d'abord une copie de sécurité de la base actuelle."), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#374151") }, restorePath, restore } }));
    }

    private async Task ShowInvoicesAsync()
    {
        if (!CanAccess("Facturation")) { BeginPage("Accès refusé", "Votre rôle ne permet pas de gérer la facturation."); return; }
        BeginPage("Facturation", "Suivi simple des factures et enregistrement des paiements. Les règles fiscales doivent être configurées pour chaque pays.");
        await _database.InitializeAsync();
        var patient = Field("Nom du patient"); var description = Field("Description"); var amount = Field("Montant total"); var currency = Field("Devise (ex. XOF, XAF, CDF)");
        var list = new ListBox { MinHeight = 220 };
        var invoiceChoice = new ComboBox { MinWidth = 260, PlaceholderText = "Choisir une facture à régler" };
        var paymentAmount = Field("Montant du paiement");
        var paymentMethod = new ComboBox { MinWidth = 260, ItemsSource = new[] { "Espèces", "Carte", "Virement", "Mobile money" }, SelectedIndex = 0 };
        var refundablePayment = new ComboBox { MinWidth = 280, PlaceholderText = "Choisir un paiement à rembourser" };
        var refundAmount = Field("Montant du remboursement");
        var refundMethod = new ComboBox { MinWidth = 260, ItemsSource = new[] { "Espèces", "Virement", "Mobile money", "Carte" }, SelectedIndex = 0 };
        var refundReason = Field("Motif du remboursement (obligatoire)");
        var create = ActionButton("Créer la facture");
        // Amount and currency are passed as raw text, so parsing and validation happen in the
        // Invoice constructor. A failure there ends up in SetError.
        create.Click += async (_, _) => { try { var invoice = new Invoice(null, patient.Text, description.Text, amount.Text, currency.Text); await new InvoiceRepository(_database).SaveAsync(invoice); await _audit.WriteAsync(_login.CurrentUser!, "invoice_created", nameof(Invoice), invoice.Id, patient.Text); NotifyWorkflow("Facture créée", patient.Text); await ShowInvoicesAsync(); } catch (Exception exception) { SetError(exception.Message); } };
        var pay = ActionButton("Enregistrer le paiement", false);
        pay.Click += async (_, _) =>
        {
            try
            {
                // Invoice choices are expected to start with a 36-character Guid string. The range
                // slice throws if the text is shorter than 36, and that is reported through
                // SetError. A null selection gives a null string, so TryParse fails and the
                // validation message is shown.
                if (!Guid.TryParse(invoiceChoice.SelectedItem?.ToString()?[..36], out var invoiceId)) throw new DomainValidationException("Choisissez une facture valide.");
                if (!decimal.TryParse(paymentAmount.Text, out var paid) || paid <= 0) throw new DomainValidationException("Le montant du paiement doit être positif.");
                // WrapAsync takes the repository call as a delegate, so the audit write and the
                // payment run as one wrapped operation. The final 0 is passed to
                // RecordPaymentAsync unchanged.
                await _audit.WrapAsync(_login.CurrentUser!, "invoice_payment", nameof(Invoice), invoiceId.ToString(), paymentMethod.SelectedItem?.ToString() ?? "paiement", () => new InvoiceRepository(_database).RecordPaymentAsync(invoiceId, paid, paymentMethod.SelectedItem?.ToString() ?? "Paiement", 0));
                NotifyWorkflow("Paiement enregistré", "La facture a été mise à jour."); await ShowInvoicesAsync();
            }
            catch (Exception exception) { SetError(exception.Message); }
        };
        var refund = ActionButton("Enregistrer le remboursement", false);
        // Like payment, the payment Guid is read from the first 36 characters of the combo text.
        // The refund is recorded inside WrapAsync, so the audit entry is tied to the repository
        // call rather than written afterwards. The reason text is passed as given, and any rule
        // that it is required is left to RecordRefundAsync.
        refund.Click += async (_, _) => { try { if (!Guid.TryParse(refundablePayment.SelectedItem?.ToString()?[..36], out var paymentId)) throw new DomainValidationException("Choisissez un paiement valide."); if (!decimal.TryParse(refundAmount.Text, out var refundValue) || refundValue <= 0) throw new DomainValidationException("Le montant du remboursement doit être positif."); await _audit.WrapAsync(_login.CurrentUser!, "invoice_refunded", nameof(Invoice), paymentId.ToString(), refundReason.Text, () => new InvoiceRepository(_database).RecordRefundAsync(paymentId, refundValue, refundMethod.SelectedItem?.ToString() ?? "Remboursement", refundReason.Text)); NotifyWorkflow("Remboursement enregistré", "Le paiement a été mis à jour."); await ShowInvoicesAsync(); } catch (Exception exception) { SetError(exception.Message); } };
        _content.Children.Add(Card(new StackPanel { Spacing = 12, Children = { Heading("Nouvelle facture"), patient, description, amount, currency, create } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Enregistrer un paiement"), invoiceChoice, paymentAmount, paymentMethod, pay } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Rembourser un paiement"), refundablePayment, refundAmount, refundMethod, refundReason, refund } }));
        _content.Children.Add(Card(new StackPanel { Spacing = 10, Children = { Heading("Factures et montants nets encaissés"), list } }));
        await ReloadAsync();
    }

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
