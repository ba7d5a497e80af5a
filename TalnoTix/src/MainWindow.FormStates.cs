/*
 * Validates input from the medicine, stock-movement and backup forms, hands it to
 * window._database, writes an audit entry, then clears the inputs and refreshes the view or status
 * line. Each form state holds references to its MainWindow and its controls, so those fields must
 * be assigned before any handler runs. Click handlers are async void and only forward to a Task
 * method through window.SafeRunAsync. Every validation failure reports through SetStatus with the
 * error flag and returns before any database call, leaving the inputs as typed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace TalnoTix;

public partial class MainWindow : Window
{
    private sealed partial class MedicineFormState
    {
        internal async Task AddMedicineAsync()
        {
            // Price is parsed with the invariant culture, so a point is the decimal separator.
            // Name, quantity, threshold and price must all parse, and zero is accepted for each
            // number.
            if (string.IsNullOrWhiteSpace(name.Text) || !int.TryParse(quantity.Text, out var initialQuantity) || !int.TryParse(threshold.Text, out var alertThreshold)
                || !decimal.TryParse(price.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var unitPrice) || initialQuantity < 0 || alertThreshold < 0 || unitPrice < 0)
            {
                window.SetStatus("Renseignez le nom, des quantités positives et un prix valide (point décimal).", true);
                return;
            }

            // Unit is optional: an empty unit passes this check and is stored as "unité" below.
            if (name.Text.Trim().Length > 150 || (unit.Text?.Trim().Length ?? 0) > 40)
            {
                window.SetStatus("Le nom du médicament ou l'unité est trop long.", true);
                return;
            }

            // The returned id is passed to RefreshMedicinesAsync so the refreshed list can target
            // the new medicine.
            var medicineId = await window._database.AddMedicineAsync(name.Text.Trim(), initialQuantity, string.IsNullOrWhiteSpace(unit.Text) ? "unité" : unit.Text.Trim(), unitPrice, alertThreshold);
            await window._database.WriteAuditAsync("MEDICINE_CREATED", "medicine", window._currentUser?.Username, null);
            // Inputs are cleared only after the insert and audit calls have completed.
            name.Text = quantity.Text = threshold.Text = unit.Text = price.Text = "";
            await RefreshMedicinesAsync(medicineId);
            // The message differs only when the initial quantity is above zero, matching the
            // historical batch described there.
            window.SetStatus(initialQuantity > 0 ? "Médicament ajouté. Le stock initial a été conservé dans un lot historique sans date de péremption connue." : "Médicament ajouté.", false);
        }

        /// <summary>
        /// Only forwards to RecordStockMovementAsync through SafeRunAsync.
        /// </summary>
        internal async void OnRecordStockMovementClick(object? sender, RoutedEventArgs e)
        {
            await window.SafeRunAsync(RecordStockMovementAsync);
        }

        internal async Task RecordStockMovementAsync()
        {
            // Zero or negative quantities are rejected, as is a missing medicine selection.
            if (medicines.SelectedItem is not MedicineChoice medicine || !int.TryParse(movementQuantity.Text, out var movedQuantity) || movedQuantity <= 0)
            {
                window.SetStatus("Sélectionnez un médicament et une quantité entière positive.", true);
                return;
            }

            if ((note.Text?.Trim().Length ?? 0) > 250)
            {
                window.SetStatus("La note ne doit pas dépasser 250 caractères.", true);
                return;
            }

            // Only the exact string "Entrée de stock" counts as an entry; any other selection,
            // including none, is handled as a withdrawal.
            var entry = operation.SelectedItem as string == "Entrée de stock";
            string? batch = null;
            string? expiryDate = null;
            string? supplierName = null;
            decimal cost = 0;
            long? batchId = null;
            if (entry)
            {
                // Expiry must match yyyy-MM-dd exactly and may be today but not earlier, so
                // single-digit months or days fail the exact parse.
                if (string.IsNullOrWhiteSpace(batchNumber.Text) || batchNumber.Text.Trim().Length > 100 || string.IsNullOrWhiteSpace(expiry.Text)
                    || !DateOnly.TryParseExact(expiry.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiryDay)
                    || expiryDay < DateOnly.FromDateTime(DateTime.Today))
                {
                    window.SetStatus("Pour une entrée, indiquez un numéro de lot (100 caractères maximum) et une péremption valide non passée (AAAA-MM-JJ).", true);
                    return;
                }

                // Supplier may be empty, but unit cost must parse; an empty cost box fails here.
                if ((supplier.Text?.Trim().Length ?? 0) > 150 || !decimal.TryParse(unitCost.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out cost) || cost < 0)
                {
                    window.SetStatus("Le fournisseur est limité à 150 caractères et le coût doit être un nombre positif ou nul (point décimal).", true);
                    return;
                }

                batch = batchNumber.Text.Trim();
                // Re-formatting the parsed day stores a normalized yyyy-MM-dd string rather than
                // the raw text.
                expiryDate = expiryDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                supplierName = supplier.Text?.Trim() ?? "";
            }
            else
            {
                // A withdrawal targets one existing batch, so batch number, expiry and supplier
                // stay null and cost stays 0.
                if (batches.SelectedItem is not MedicineBatchChoice selectedBatch)
                {
                    window.SetStatus("Sélectionnez le lot dont vous souhaitez retirer du stock.", true);
                    return;
                }

                batchId = selectedBatch.Id;
            }

            // One call covers both cases: entries send batch details with a null batchId,
            // withdrawals send only batchId.
            await window._database.RecordStockMovementAsync(medicine.Id, entry, movedQuantity, batch, expiryDate, supplierName, cost, batchId, note.Text?.Trim() ?? "", window._currentUser?.Username);
            movementQuantity.Text = note.Text = "";
            batchNumber.Text = expiry.Text = supplier.Text = unitCost.Text = "";
            await RefreshMedicinesAsync(medicine.Id);
            window.SetStatus(entry ? "Entrée de stock enregistrée." : "Sortie de stock enregistrée.", false);
        }
    }

    /// <summary>
    /// Fields are public and start as null!, so the creator must set window and restorePath before
    /// use.
    /// </summary>
    private sealed class BackupFormState
    {
        public MainWindow window = null!;
        public TextBox restorePath = null!;

        internal async void OnCreateBackupClick(object? sender, RoutedEventArgs e)
        {
            await window.SafeRunAsync(CreateBackupAsync);
        }

        internal async Task CreateBackupAsync()
        {
            // The returned backup path is shown in a card appended to the current content.
            var backupPath = await window._database.CreateBackupAsync();
            await window._database.WriteAuditAsync("DATABASE_BACKUP_CREATED", "database", window._currentUser?.Username, "Local SQLite backup created.");
            window._content.Children.Add(window.Card(new TextBlock
            {
                Text = UiText.T("Sauvegarde créée : ") + backupPath,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("#166534")
            }));
            window.SetStatus("Sauvegarde créée. Protégez ce fichier contre tout accès non autorisé.", false);
        }

        internal async void OnRestoreBackupClick(object? sender, RoutedEventArgs e)
        {
            await window.SafeRunAsync(RestoreBackupAsync);
        }

        internal async Task RestoreBackupAsync()
        {
            // A blank path is rejected before any restore is attempted.
            if (string.IsNullOrWhiteSpace(restorePath.Text))
            {
                window.SetStatus("Indiquez le chemin du fichier de sauvegarde.", true);
                return;
            }

            // Returns the path of the safety copy, which is then shown in the status message.
            var safetyCopyPath = await window._database.RestoreBackupAsync(restorePath.Text.Trim());
            await window._database.WriteAuditAsync("DATABASE_RESTORED", "database", window._currentUser?.Username, "Backup restored after integrity check; a safety copy was created.");
            // The dashboard is reloaded so the view reflects the restored database.
            await window.ShowDashboardAsync();
            window.SetStatus("Restauration terminée. Une copie de sécurité de l'ancienne base a été créée : " + safetyCopyPath, false);
        }
    }

    private sealed partial class BillingFormState
    {
        /// <summary>
        /// Holds the billing controls and optional task delegates; all control fields start as
        /// null! and must be assigned by the creator.
        /// </summary>
        public ListBox list = null!;
        public MainWindow window = null!;
        public ComboBox invoiceChoice = null!;
        public ComboBox refundablePayment = null!;
        public TextBox patient = null!;
        public TextBox amount = null!;
        public TextBox currency = null!;
        public TextBox description = null!;
        public TextBox paymentAmount = null!;
        public ComboBox paymentMethod = null!;
        public TextBox refundAmount = null!;
        public ComboBox refundMethod = null!;
        public TextBox refundReason = null!;
        public Func<Task>? createInvoiceAction;
        public Func<Task>? recordPaymentAction;
        public Func<Task>? refundAction;
    }
}
