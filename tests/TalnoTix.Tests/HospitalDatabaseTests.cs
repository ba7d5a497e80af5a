/*
 * Drives the HospitalDatabase facade directly on a temp file to check the guards on stock batches,
 * payments, refunds and backup restore. Each test builds its own HospitalDatabase on
 * TempDatabase's path and calls InitializeAsync before using the schema. The restore test also
 * writes a second, unrelated database file next to it.
 */
namespace TalnoTix.Tests;

public sealed class HospitalDatabaseTests : IDisposable
{
    private readonly TempDatabase _temp = new();
    private readonly HospitalDatabase _database;

    public HospitalDatabaseTests() => _database = new HospitalDatabase(_temp.Path);

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Creates one invoice for 'Awa' with the given total, takes it back as the only invoice choice
    /// and records one cash payment, returning the payment id that refund calls need.
    /// </summary>
    private async Task<long> InvoiceWithPaymentAsync(decimal total, decimal paid)
    {
        await _database.InitializeAsync();
        await _database.ExecuteAsync("INSERT INTO invoices(patient_name, description, amount, currency) VALUES('Awa', 'Consultation', $a, 'XOF')", ("$a", total));
        var invoice = (await _database.GetInvoiceChoicesAsync()).Single();
        return await _database.RecordPaymentAsync(invoice.Id, paid, "Espèces", "caisse");
    }

    [Fact]
    public async Task A_stock_exit_may_not_exceed_its_batch_nor_draw_from_an_expired_one()
    {
        await _database.InitializeAsync();
        var medicine = await _database.AddMedicineAsync("Amoxicilline", 10, "boîte", 2.5m, 2);
        // An entry of 5 into LOT-1 on top of the initial 10 gives 15, the total asserted at the
        // end; the refused movements leave it unchanged.
        await _database.RecordStockMovementAsync(medicine, true, 5, "LOT-1", "2099-01-01", "Pharma", 1m, null, "");
        var batch = (await _database.GetBatchChoicesAsync(medicine)).Single(b => b.BatchNumber == "LOT-1");

        // Taking 6 from a batch holding 5 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _database.RecordStockMovementAsync(medicine, false, 6, "", null, "", 0, batch.Id, ""));
        // An entry whose expiry date is already past is rejected as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => _database.RecordStockMovementAsync(medicine, true, 5, "LOT-2", "2000-01-01", "Pharma", 1m, null, ""));
        // Backdating the batch's expiry in SQL makes it expired, after which even a 1-unit exit
        // from it is refused.
        await _database.ExecuteAsync("UPDATE medicine_batches SET expiry_date='2000-01-01' WHERE id=$id", ("$id", batch.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _database.RecordStockMovementAsync(medicine, false, 1, "", null, "", 0, batch.Id, ""));
        Assert.Equal(15, (await _database.GetMedicineChoicesAsync()).Single().Quantity);
    }

    [Fact]
    public async Task A_payment_may_not_exceed_the_balance_nor_a_refund_its_payment()
    {
        var payment = await InvoiceWithPaymentAsync(100m, 60m);
        var invoice = (await _database.GetInvoiceChoicesAsync()).Single();

        // With 100 owed and 60 paid the balance is 40, so 40.01 is one cent over; a refund of
        // 60.01 likewise exceeds the 60 payment.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _database.RecordPaymentAsync(invoice.Id, 40.01m, "Carte"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _database.RecordRefundAsync(payment, 60.01m, "Espèces", "Erreur"));
        // Refunding the whole payment brings net paid back to zero, and the invoice status returns
        // to "À payer".
        await _database.RecordRefundAsync(payment, 60m, "Espèces", "Erreur");
        Assert.Equal(["À payer"], await _database.GetRowsAsync("SELECT status FROM invoices", r => r.GetString(0)));
    }

    [Fact]
    public async Task A_restore_refuses_a_file_without_the_talnotix_schema()
    {
        await _database.InitializeAsync();
        var other = Path.Combine(_temp.Folder, "other.db");
        // A valid SQLite file holding only an unrelated table must be refused as invalid data, and
        // a path that does not exist as file-not-found.
        await new HospitalDatabase(other).ExecuteAsync("CREATE TABLE notes(id INTEGER)");

        await Assert.ThrowsAsync<InvalidDataException>(() => _database.RestoreBackupAsync(other));
        await Assert.ThrowsAsync<FileNotFoundException>(() => _database.RestoreBackupAsync(Path.Combine(_temp.Folder, "absent.db")));
    }
}
