/*
 * Stores a clinic's patients, appointments, consultations, medicine stock held in lots, invoices
 * with payments and refunds, and an append-only audit log in one SQLite file. InitializeAsync
 * creates or upgrades the schema and is expected to run before the other methods need the tables;
 * a per-instance flag makes repeat calls return at once. Each method that touches the database
 * opens its own short-lived connection from the same connection string, so calls share no
 * connection. Writes that span several tables (new medicine, stock movement, payment, refund) run
 * in one transaction, so the ledger row, the running totals, the invoice status and the audit
 * entry commit or roll back together. Receipt methods read one payment or refund and write a text
 * or HTML file under the user's Documents folder. Backup and restore copy the database file
 * itself.
 */
using Microsoft.Data.Sqlite;

namespace TalnoTix;

internal sealed class HospitalDatabase
{
    /// <summary>
    /// Full path of the database file. It feeds the connection string, is the source of backups and
    /// the target of restores, and is the base name for the "-wal" and "-shm" side files that
    /// restore deletes.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Set only after every schema and migration step in InitializeAsync has succeeded.
    /// RestoreBackupAsync clears it so the restored file gets the same schema upgrades.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Built again on each read. ReadWriteCreate makes opening a connection create the file if it
    /// is missing. Pooling is left at its default, which is why RestoreBackupAsync clears the pools
    /// before it overwrites the file.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();

    /// <summary>
    /// With no path given, the database lives at LocalApplicationData/TalnoTix/talnotix.db.
    /// SpecialFolderOption.Create only ensures the base folder exists. The TalnoTix subfolder is
    /// created later, in InitializeAsync.
    /// </summary>
    internal HospitalDatabase(string? databasePath = null)
    {
        _path = databasePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TalnoTix", "talnotix.db");
    }

    /// <summary>
    /// Creates missing tables, adds missing columns, installs the audit triggers and backfills
    /// derived data. Every step is written to be harmless on a second run, so the whole sequence
    /// can run again after a failure or after a restore.
    /// </summary>
    public async Task InitializeAsync()
    {
        // CreateBackupAsync calls this every time, so after the first success the check makes
        // later calls free.
        if (_initialized) return;
        // SQLite creates the database file but not missing folders, so the parent directory has to
        // exist before the connection opens.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
PRAGMA foreign_keys = ON;
CREATE TABLE IF NOT EXISTS patients(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, phone TEXT NOT NULL DEFAULT '', birth_date TEXT NOT NULL DEFAULT '', gender TEXT NOT NULL DEFAULT '', notes TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS appointments(id INTEGER PRIMARY KEY AUTOINCREMENT, patient_id INTEGER NULL REFERENCES patients(id), patient_name TEXT NOT NULL, scheduled_at TEXT NOT NULL, reason TEXT NOT NULL DEFAULT '', status TEXT NOT NULL DEFAULT 'Planifié', created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS consultations(id INTEGER PRIMARY KEY AUTOINCREMENT, patient_id INTEGER NULL REFERENCES patients(id), patient_name TEXT NOT NULL, consulted_at TEXT NOT NULL, clinician TEXT NOT NULL DEFAULT '', summary TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS medicines(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, quantity INTEGER NOT NULL DEFAULT 0, unit TEXT NOT NULL DEFAULT 'unité', unit_price NUMERIC NOT NULL DEFAULT 0, min_quantity INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS medicine_batches(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 medicine_id INTEGER NOT NULL REFERENCES medicines(id) ON DELETE CASCADE,
 batch_number TEXT NOT NULL,
 supplier TEXT NOT NULL DEFAULT '',
 quantity INTEGER NOT NULL CHECK(quantity >= 0),
 expiry_date TEXT NULL,
 unit_cost NUMERIC NOT NULL DEFAULT 0 CHECK(unit_cost >= 0),
 created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
 UNIQUE(medicine_id, batch_number)
);
CREATE INDEX IF NOT EXISTS ix_medicine_batches_expiry ON medicine_batches(expiry_date, quantity);
CREATE TABLE IF NOT EXISTS medicine_stock_movements(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 medicine_id INTEGER NOT NULL REFERENCES medicines(id),
 batch_id INTEGER NULL REFERENCES medicine_batches(id),
 movement_type TEXT NOT NULL CHECK(movement_type IN ('INITIAL','IN','OUT')),
 quantity INTEGER NOT NULL CHECK(quantity > 0),
 note TEXT NOT NULL DEFAULT '',
 created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE INDEX IF NOT EXISTS ix_medicine_movements_medicine_date ON medicine_stock_movements(medicine_id, created_at);
CREATE TABLE IF NOT EXISTS invoices(id INTEGER PRIMARY KEY AUTOINCREMENT, patient_name TEXT NOT NULL, description TEXT NOT NULL DEFAULT '', amount NUMERIC NOT NULL, currency TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'À payer', created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY AUTOINCREMENT, invoice_id INTEGER NOT NULL REFERENCES invoices(id), amount NUMERIC NOT NULL CHECK(amount > 0), method TEXT NOT NULL, paid_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE INDEX IF NOT EXISTS ix_payments_invoice ON payments(invoice_id);
CREATE TABLE IF NOT EXISTS refunds(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 payment_id INTEGER NOT NULL REFERENCES payments(id),
 amount NUMERIC NOT NULL CHECK(amount > 0),
 method TEXT NOT NULL,
 reason TEXT NOT NULL,
 refunded_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE INDEX IF NOT EXISTS ix_refunds_payment ON refunds(payment_id);
CREATE TABLE IF NOT EXISTS audit_log(id INTEGER PRIMARY KEY AUTOINCREMENT, action TEXT NOT NULL, entity TEXT NOT NULL, actor TEXT NOT NULL DEFAULT 'unknown', details TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP);
""";
        // Microsoft.Data.Sqlite runs every statement in the command text in order, so this one
        // call builds the whole schema.
        await command.ExecuteNonQueryAsync();
        // These cover an audit_log table that exists but lacks these columns, which CREATE IF NOT
        // EXISTS above would not add. SQLite only accepts ADD COLUMN ... NOT NULL when a non-null
        // default is given, so the definitions carry DEFAULT values.
        await EnsureColumnAsync(connection, "audit_log", "actor", "TEXT NOT NULL DEFAULT 'unknown'");
        await EnsureColumnAsync(connection, "audit_log", "details", "TEXT NOT NULL DEFAULT ''");
        var migration = connection.CreateCommand();
        try
        {
        // Once these triggers exist, any UPDATE or DELETE on audit_log aborts with an error. That
        // includes statements passed to ExecuteAsync. New rows can only be added.
        migration.CommandText = """
CREATE TRIGGER IF NOT EXISTS trg_audit_log_no_update
BEFORE UPDATE ON audit_log BEGIN SELECT RAISE(ABORT, 'audit log is append-only'); END;
CREATE TRIGGER IF NOT EXISTS trg_audit_log_no_delete
BEFORE DELETE ON audit_log BEGIN SELECT RAISE(ABORT, 'audit log is append-only'); END;
""";
        await migration.ExecuteNonQueryAsync();
        }
        finally{await migration.DisposeAsync();}
        // The first statement gives each medicine that has a positive quantity and no lot at all a
        // single lot named LEGACY-<id>, with no expiry and the medicine's price as cost. The
        // second statement writes an INITIAL movement for each LEGACY lot that has no movement
        // yet. For example, medicine 7 with quantity 12 and no lots gets lot LEGACY-7 holding 12
        // and an INITIAL movement of 12. On a second run both NOT EXISTS guards find their rows,
        // so nothing is added. Lots created by AddMedicineAsync already carry an INITIAL movement
        // and are skipped.
        migration = connection.CreateCommand();
        try
        {
        // Preserve current stock as an auditable legacy lot without inventing supplier traceability.
        migration.CommandText = """
INSERT OR IGNORE INTO medicine_batches(medicine_id, batch_number, supplier, quantity, expiry_date, unit_cost)
SELECT m.id, 'LEGACY-' || m.id, 'Stock initial existant', m.quantity, NULL, m.unit_price
FROM medicines m
WHERE m.quantity > 0
  AND NOT EXISTS (SELECT 1 FROM medicine_batches b WHERE b.medicine_id=m.id);
INSERT INTO medicine_stock_movements(medicine_id, batch_id, movement_type, quantity, note)
SELECT b.medicine_id, b.id, 'INITIAL', b.quantity, 'Stock préexistant migré; péremption inconnue'
FROM medicine_batches b
WHERE b.batch_number = 'LEGACY-' || b.medicine_id
  AND NOT EXISTS (SELECT 1 FROM medicine_stock_movements sm WHERE sm.batch_id=b.id);
""";
        // The m.quantity > 0 filter matters for the second insert too. The movements table rejects
        // quantities of zero, so a zero-quantity lot would make the INITIAL insert fail.
        await migration.ExecuteNonQueryAsync();
        }
        finally{await migration.DisposeAsync();}
        // These add the nullable patient link to existing appointment and consultation tables.
        // Existing rows get NULL, which the backfill below then tries to resolve.
        await EnsureColumnAsync(connection, "appointments", "patient_id", "INTEGER NULL REFERENCES patients(id)");
        await EnsureColumnAsync(connection, "consultations", "patient_id", "INTEGER NULL REFERENCES patients(id)");
        migration = connection.CreateCommand();
        try
        {
        // Only rows still without a patient_id are touched. Each gets the id of a patient whose
        // name equals patient_name under NOCASE, which folds ASCII letters only, so 'abc' matches
        // 'ABC'. When no name matches, the subquery yields NULL, the row stays unlinked, and the
        // next initialization tries again. When several patients share the name, LIMIT 1 without
        // ORDER BY leaves the choice of id to SQLite.
        migration.CommandText = """
UPDATE appointments SET patient_id = (SELECT p.id FROM patients p WHERE p.name = appointments.patient_name COLLATE NOCASE LIMIT 1) WHERE patient_id IS NULL;
UPDATE consultations SET patient_id = (SELECT p.id FROM patients p WHERE p.name = consultations.patient_name COLLATE NOCASE LIMIT 1) WHERE patient_id IS NULL;
""";
        await migration.ExecuteNonQueryAsync();
        }
        finally{await migration.DisposeAsync();}
        // This is reached only when every step above completed. An exception leaves the flag
        // false, so the next call repeats the idempotent sequence.
        _initialized = true;
    }

    private static async Task EnsureColumnAsync(SqliteConnection connection, string table, string column, string definition)
    {
        await using var info = connection.CreateCommand();
        info.CommandText = $"PRAGMA table_info({table})";
        await using var reader = await info.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            if (reader.GetString(1).Equals(column, StringComparison.OrdinalIgnoreCase)) return;
        // The reader is closed before ALTER TABLE runs so that no statement on this connection is
        // still reading the table being changed.
        await reader.DisposeAsync();
        await using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        await alter.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs six separate COUNT queries, each through ScalarAsync on its own connection, so the
    /// figures are not one consistent snapshot. low_stock counts medicines whose total is at or
    /// below the minimum. For example, quantity 5 with minimum 5 counts, and so does quantity 0
    /// with minimum 0.
    /// </summary>
    public async Task<Dictionary<string, long>> GetCountsAsync()
    {
        var result = new Dictionary<string, long>();
        result["patients"] = await ScalarAsync("SELECT COUNT(*) FROM patients");
        result["consultations"] = await ScalarAsync("SELECT COUNT(*) FROM consultations");
        result["appointments"] = await ScalarAsync("SELECT COUNT(*) FROM appointments");
        result["medicines"] = await ScalarAsync("SELECT COUNT(*) FROM medicines");
        result["invoices"] = await ScalarAsync("SELECT COUNT(*) FROM invoices");
        result["low_stock"] = await ScalarAsync("SELECT COUNT(*) FROM medicines WHERE quantity <= min_quantity");
        return result;
    }

    /// <summary>
    /// Opens a connection, runs one query and converts the first column of the first row to a long.
    /// COUNT(*) always returns exactly one row.
    /// </summary>
    private async Task<long> ScalarAsync(string sql)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand(); command.CommandText = sql;
        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Reads the per-medicine total kept in medicines.quantity, not a sum over lots, sorted by name
    /// for pick lists. Quantities are read as 32-bit integers.
    /// </summary>
    public async Task<List<MedicineChoice>> GetMedicineChoicesAsync()
    {
        var items = new List<MedicineChoice>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, quantity, unit, min_quantity FROM medicines ORDER BY name;";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(new MedicineChoice(reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3), reader.GetInt32(4)));
        return items;
    }

    /// <summary>
    /// Returns the 200 most recent movements, newest id first, each as one display line. The LEFT
    /// JOIN keeps movements without a lot and shows '—' in their place. The inner join on medicines
    /// keeps only movements whose medicine row exists. Example line: "#12 · &lt;name&gt; · lot L1 ·
    /// OUT 3 · &lt;note&gt; · &lt;created_at&gt;".
    /// </summary>
    public async Task<List<string>> GetStockMovementRowsAsync()
    {
        var rows = new List<string>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT sm.id, m.name, COALESCE(b.batch_number, '—'), sm.movement_type,
       sm.quantity, sm.note, sm.created_at
FROM medicine_stock_movements sm
JOIN medicines m ON m.id=sm.medicine_id
LEFT JOIN medicine_batches b ON b.id=sm.batch_id
ORDER BY sm.id DESC LIMIT 200;
""";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            rows.Add($"#{reader.GetInt64(0)} · {reader.GetString(1)} · lot {reader.GetString(2)} · {reader.GetString(3)} {reader.GetInt32(4)} · {reader.GetString(5)} · {reader.GetString(6)}");
        return rows;
    }

    /// <summary>
    /// Lists only the lots of one medicine that still hold stock, in the order they should be used
    /// up. Lots with an expiry come first, earliest first, since yyyy-MM-dd text sorts in date
    /// order. Lots without an expiry, such as LEGACY ones, come last. Ties are broken by batch
    /// number.
    /// </summary>
    public async Task<List<MedicineBatchChoice>> GetBatchChoicesAsync(long medicineId)
    {
        var items = new List<MedicineBatchChoice>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, medicine_id, batch_number, quantity, expiry_date, supplier
FROM medicine_batches
WHERE medicine_id=$medicineId AND quantity > 0
ORDER BY CASE WHEN expiry_date IS NULL THEN 1 ELSE 0 END, expiry_date, batch_number;
""";
        command.Parameters.AddWithValue("$medicineId", medicineId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            items.Add(new MedicineBatchChoice(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetInt32(3), reader.IsDBNull(4)?null:reader.GetString(4), reader.GetString(5)));
        return items;
    }

    /// <summary>
    /// Creates a medicine and, when the initial quantity is positive, a matching LEGACY-&lt;id&gt;
    /// lot without expiry plus an INITIAL movement. This mirrors the shape of the migration in
    /// InitializeAsync. Input is checked before any connection is opened. Name and unit are stored
    /// trimmed.
    /// </summary>
    public async Task<long> AddMedicineAsync(string name, int initialQuantity, string unit, decimal unitPrice, int minimumQuantity)
    {
        if (string.IsNullOrWhiteSpace(name) || initialQuantity < 0 || minimumQuantity < 0 || unitPrice < 0)
            throw new ArgumentException("Les données du médicament sont invalides.");
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // Any exception before CommitAsync leaves the transaction uncommitted, and disposal rolls
        // it back. So a medicine is never stored without the lot and movement its initial quantity
        // implies.
        await using var transaction = connection.BeginTransaction();

        var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO medicines(name, quantity, unit, unit_price, min_quantity) VALUES($name,$quantity,$unit,$price,$minimum);";
        insert.Parameters.AddWithValue("$name", name.Trim()); insert.Parameters.AddWithValue("$quantity", initialQuantity);
        insert.Parameters.AddWithValue("$unit", unit.Trim()); insert.Parameters.AddWithValue("$price", unitPrice); insert.Parameters.AddWithValue("$minimum", minimumQuantity);
        await insert.ExecuteNonQueryAsync();
        await insert.DisposeAsync();

        // last_insert_rowid() is per connection, so it has to run on this same connection right
        // after the insert to return the new medicine's id.
        await using var idCommand = connection.CreateCommand();
        idCommand.Transaction = transaction;
        idCommand.CommandText = "SELECT last_insert_rowid();";
        var id = Convert.ToInt64(await idCommand.ExecuteScalarAsync());
        // With a quantity of zero no lot or movement is written. A zero movement would break the
        // quantity > 0 CHECK, and an empty lot would only show up in lot lists filtered by
        // quantity > 0 anyway.
        if (initialQuantity > 0)
        {
            var batch = connection.CreateCommand();
            batch.Transaction = transaction;
            batch.CommandText = "INSERT INTO medicine_batches(medicine_id,batch_number,supplier,quantity,expiry_date,unit_cost) VALUES($id,$number,$supplier,$quantity,NULL,$cost);";
            batch.Parameters.AddWithValue("$id", id);
            // Using the LEGACY-<id> name means the migration's NOT EXISTS guard recognises this
            // lot and its INITIAL movement and never duplicates them.
            batch.Parameters.AddWithValue("$number", "LEGACY-" + id);
            batch.Parameters.AddWithValue("$supplier", "Stock initial existant");
            batch.Parameters.AddWithValue("$quantity", initialQuantity);
            batch.Parameters.AddWithValue("$cost", unitPrice);
            await batch.ExecuteNonQueryAsync();
            await batch.DisposeAsync();
            batch = connection.CreateCommand();
            batch.Transaction = transaction;
            batch.CommandText = "SELECT last_insert_rowid();";
            // This is the id of the lot inserted just above, needed to tie the INITIAL movement to
            // that lot.
            long batchId = Convert.ToInt64(await batch.ExecuteScalarAsync());
            await batch.DisposeAsync();

            insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO medicine_stock_movements(medicine_id,batch_id,movement_type,quantity,note) VALUES($id,$batch,'INITIAL',$quantity,'Stock initial; péremption à vérifier');";
            insert.Parameters.AddWithValue("$id", id);
            insert.Parameters.AddWithValue("$batch", batchId);
            insert.Parameters.AddWithValue("$quantity", initialQuantity);
            await insert.ExecuteNonQueryAsync();
            await insert.DisposeAsync();
        }
        // The medicine id is returned only after the medicine, its lot and its INITIAL movement
        // are committed together.
        await transaction.CommitAsync();
        return id;
    }

    /// <summary>
    /// Moves stock into or out of one lot and keeps three things in step inside one transaction:
    /// the lot's quantity, the medicine's total in medicines.quantity, and a new movement row, plus
    /// an audit entry. A stock-in receives into a named lot, created if new. A stock-out debits a
    /// lot the caller has chosen. Any thrown exception rolls back every change.
    /// </summary>
    public async Task RecordStockMovementAsync(long medicineId, bool inbound, int quantity, string batchNumber, string? expiryDate, string supplier, decimal unitCost, long? selectedBatchId, string note, string? actor = null)
    {
        // This is checked before a connection is opened, and matches the movements table's
        // quantity > 0 CHECK.
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity), "La quantité du mouvement doit être positive.");
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        long batchId;
        if (inbound)
        {
            // A stock-in needs a batch number and an expiry date. Blank or whitespace values are
            // rejected before anything is read.
            if (string.IsNullOrWhiteSpace(batchNumber) || string.IsNullOrWhiteSpace(expiryDate))
                throw new ArgumentException("Le numéro de lot et la date de péremption sont obligatoires pour une entrée.");
            // The date must be exactly yyyy-MM-dd and not earlier than today's local date. An
            // expiry of today is accepted. A date that parses in another format is rejected.
            if (!DateOnly.TryParseExact(expiryDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var expiry) || expiry < DateOnly.FromDateTime(DateTime.Today))
                throw new ArgumentException("La date de péremption doit être valide et ne pas être passée.");
            long? existingId = null;
            int existingQuantity = 0;
            string? existingExpiry = null;
            string? existingSupplier = null;
            decimal existingCost = 0;
            var find = connection.CreateCommand();
            find.Transaction = transaction;
            // The lot is looked up by medicine and trimmed batch number, the same pair the UNIQUE
            // constraint covers.
            find.CommandText = "SELECT id,quantity,expiry_date,supplier,unit_cost FROM medicine_batches WHERE medicine_id=$medicine AND batch_number=$number;";
            find.Parameters.AddWithValue("$medicine", medicineId); find.Parameters.AddWithValue("$number", batchNumber.Trim());
            await using (var reader = await find.ExecuteReaderAsync())
                if (await reader.ReadAsync()) { existingId = reader.GetInt64(0); existingQuantity = reader.GetInt32(1); existingExpiry = reader.IsDBNull(2)?null:reader.GetString(2); existingSupplier = reader.GetString(3); existingCost = reader.GetDecimal(4); }
            if (existingId is not null)
            {
                // Receiving more units into an existing lot is only allowed when the new units
                // match that lot exactly: the expiry string, the supplier compared ordinally (a
                // null supplier counts as empty), and a decimal-equal unit cost. Otherwise the
                // method throws before writing anything.
                if (existingExpiry != expiryDate || !string.Equals(existingSupplier, supplier ?? "", StringComparison.Ordinal) || existingCost != unitCost)
                    throw new InvalidOperationException("Ce numéro de lot existe déjà avec une autre péremption, un autre fournisseur ou un autre coût.");
                batchId = existingId.Value;
                find = connection.CreateCommand(); find.Transaction = transaction;
                find.CommandText = "UPDATE medicine_batches SET quantity=$quantity WHERE id=$id;";
                // checked makes an int overflow throw OverflowException instead of wrapping to a
                // negative total, so the transaction rolls back.
                find.Parameters.AddWithValue("$quantity", checked(existingQuantity + quantity)); find.Parameters.AddWithValue("$id", batchId);
                await find.ExecuteNonQueryAsync();
            }
            else
            {
                // A new lot starts at the received quantity with the given expiry and cost. A null
                // supplier is stored as an empty string, matching the comparison above.
                find = connection.CreateCommand(); find.Transaction = transaction;
                find.CommandText = "INSERT INTO medicine_batches(medicine_id,batch_number,supplier,quantity,expiry_date,unit_cost) VALUES($medicine,$number,$supplier,$quantity,$expiry,$cost);";
                find.Parameters.AddWithValue("$medicine", medicineId); find.Parameters.AddWithValue("$number", batchNumber.Trim());
                find.Parameters.AddWithValue("$supplier", supplier ?? ""); find.Parameters.AddWithValue("$quantity", quantity);
                find.Parameters.AddWithValue("$expiry", expiryDate); find.Parameters.AddWithValue("$cost", unitCost);
                await find.ExecuteNonQueryAsync();
                // last_insert_rowid() on the same connection gives the new lot's id for the
                // movement and audit rows.
                var idCommand = connection.CreateCommand(); idCommand.Transaction = transaction; idCommand.CommandText = "SELECT last_insert_rowid();";
                batchId = Convert.ToInt64(await idCommand.ExecuteScalarAsync());
            }
        }
        else
        {
            // A stock-out must name a lot. The lookup also requires that lot to belong to this
            // medicine, so a lot of another medicine reads as not found.
            if (selectedBatchId is null) throw new ArgumentException("Sélectionnez un lot pour la sortie.");
            batchId = selectedBatchId.Value;
            var lookup = connection.CreateCommand();
            lookup.Transaction = transaction;
            lookup.CommandText = "SELECT quantity,expiry_date FROM medicine_batches WHERE id=$batch AND medicine_id=$medicine;";
            lookup.Parameters.AddWithValue("$batch", batchId); lookup.Parameters.AddWithValue("$medicine", medicineId);
            int available;
            string? expiry;
            await using (var reader = await lookup.ExecuteReaderAsync())
            {
                if (!await reader.ReadAsync()) throw new KeyNotFoundException("Lot introuvable pour ce médicament.");
                available = reader.GetInt32(0); expiry = reader.IsDBNull(1) ? null : reader.GetString(1);
                // Expiry is compared as text against today formatted as yyyy-MM-dd, which orders
                // the same way as the dates. A lot expiring today can still be issued. A lot with
                // no expiry, such as a LEGACY lot, is never refused by this check.
                if (expiry is not null && string.CompareOrdinal(expiry, DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) < 0)
                    throw new InvalidOperationException("Impossible de sortir un lot périmé.");
                // The requested quantity is checked against the lot's own stock, not the medicine
                // total. For example, a lot of 3 refuses an issue of 4 even if the medicine holds
                // 10 overall.
                if (quantity > available) throw new InvalidOperationException("La sortie dépasse la quantité disponible dans ce lot.");
            }
            var debit = connection.CreateCommand(); debit.Transaction = transaction;
            // The lot was checked above to hold at least this quantity, so the result stays within
            // the lot's quantity >= 0 CHECK.
            debit.CommandText = "UPDATE medicine_batches SET quantity=quantity-$quantity WHERE id=$batch;";
            debit.Parameters.AddWithValue("$quantity", quantity); debit.Parameters.AddWithValue("$batch", batchId);
            await debit.ExecuteNonQueryAsync();
        }

        var update = connection.CreateCommand(); update.Transaction = transaction;
        // An inbound movement adds to the medicine total. An outbound movement subtracts only when
        // the total covers it. For example, total 10 with lot 10 and an issue of 4 leaves lot 6
        // and total 6. If no row is updated, the lot change made above is rolled back with the
        // rest.
        update.CommandText = inbound ? "UPDATE medicines SET quantity=quantity+$quantity WHERE id=$id;" : "UPDATE medicines SET quantity=quantity-$quantity WHERE id=$id AND quantity >= $quantity;";
        update.Parameters.AddWithValue("$quantity", quantity); update.Parameters.AddWithValue("$id", medicineId);
        if (await update.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("Le médicament est introuvable ou le stock est insuffisant.");

        // The movement stores the lot id found or created above and records the type as IN or OUT.
        var insert = connection.CreateCommand(); insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO medicine_stock_movements(medicine_id,batch_id,movement_type,quantity,note) VALUES($medicine,$batch,$type,$quantity,$note);";
        insert.Parameters.AddWithValue("$medicine", medicineId); insert.Parameters.AddWithValue("$batch", batchId);
        insert.Parameters.AddWithValue("$type", inbound?"IN":"OUT"); insert.Parameters.AddWithValue("$quantity", quantity); insert.Parameters.AddWithValue("$note", note);
        await insert.ExecuteNonQueryAsync();
        // The audit row is written in the same transaction, so it exists exactly when the movement
        // was committed. Details look like "medicine_id=3; batch_id=9; quantity=4". A blank actor
        // becomes "unknown".
        var audit = connection.CreateCommand(); audit.Transaction = transaction;
        audit.CommandText = "INSERT INTO audit_log(action,entity,actor,details) VALUES($action,'medicine',$actor,$details);";
        audit.Parameters.AddWithValue("$action", inbound ? "STOCK_IN" : "STOCK_OUT");
        audit.Parameters.AddWithValue("$actor", string.IsNullOrWhiteSpace(actor) ? "unknown" : actor.Trim());
        audit.Parameters.AddWithValue("$details", $"medicine_id={medicineId}; batch_id={batchId}; quantity={quantity}");
        await audit.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Net paid is the sum of the invoice's payments minus the sum of refunds on those payments,
    /// with COALESCE turning "no rows" into 0. Only invoices whose amount is still above net paid
    /// are listed, newest first. The sixth value is net paid, not the balance. For example, amount
    /// 100, paid 80 and refunded 30 gives net 50, so the invoice is listed with 50.
    /// </summary>
    public async Task<List<InvoiceChoice>> GetInvoiceChoicesAsync()
    {
        var invoices = new List<InvoiceChoice>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT i.id, i.patient_name, i.description, i.amount, i.currency,
       COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=i.id),0)
       - COALESCE((SELECT SUM(r.amount) FROM refunds r JOIN payments p ON p.id=r.payment_id WHERE p.invoice_id=i.id),0)
FROM invoices i
WHERE i.amount >
      COALESCE((SELECT SUM(p.amount) FROM payments p WHERE p.invoice_id=i.id),0)
      - COALESCE((SELECT SUM(r.amount) FROM refunds r JOIN payments p ON p.id=r.payment_id WHERE p.invoice_id=i.id),0)
ORDER BY i.id DESC;
""";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            invoices.Add(new InvoiceChoice(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetDecimal(3), reader.GetString(4), reader.GetDecimal(5)));
        return invoices;
    }

    /// <summary>
    /// Records one payment against an invoice and refuses anything above the remaining balance. It
    /// then sets the invoice status and appends an audit entry in the same transaction, and returns
    /// the new payment id. Amount and method are checked before a connection is opened.
    /// </summary>
    public async Task<long> RecordPaymentAsync(long invoiceId, decimal amount, string method, string? actor = null)
    {
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "Le paiement doit être positif.");
        if (string.IsNullOrWhiteSpace(method)) throw new ArgumentException("Le moyen de paiement est obligatoire.", nameof(method));
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        var invoice = connection.CreateCommand();
        invoice.Transaction = transaction;
        invoice.CommandText = "SELECT amount FROM invoices WHERE id=$id;";
        invoice.Parameters.AddWithValue("$id", invoiceId);
        var totalValue = await invoice.ExecuteScalarAsync();
        // A missing invoice makes ExecuteScalar return null, which is reported as
        // KeyNotFoundException.
        if (totalValue is null or DBNull) throw new KeyNotFoundException("Facture introuvable.");
        decimal total = Convert.ToDecimal(totalValue, System.Globalization.CultureInfo.InvariantCulture);
        invoice = connection.CreateCommand();
        invoice.Transaction = transaction;
        // An aggregate query without GROUP BY always yields one row. With no payments, SUM gives
        // NULL and COALESCE turns it into 0, so the result is a number even for a new invoice.
        invoice.CommandText = """
SELECT COALESCE(SUM(p.amount),0)
     - COALESCE((SELECT SUM(r.amount) FROM refunds r JOIN payments p2 ON p2.id=r.payment_id WHERE p2.invoice_id=$id),0)
FROM payments p WHERE p.invoice_id=$id;
""";
        invoice.Parameters.AddWithValue("$id", invoiceId);
        var paidValue = await invoice.ExecuteScalarAsync();
        decimal alreadyPaid = Convert.ToDecimal(paidValue, System.Globalization.CultureInfo.InvariantCulture);
        // For example, total 100 and net paid 50 leave 50: a payment of 60 throws, while a payment
        // of 50 is accepted and marks the invoice Payée.
        if (amount > total - alreadyPaid) throw new InvalidOperationException("Le paiement dépasse le solde restant de la facture.");

        invoice = connection.CreateCommand();
        invoice.Transaction = transaction;
        invoice.CommandText = "INSERT INTO payments(invoice_id, amount, method) VALUES($id,$amount,$method);";
        invoice.Parameters.AddWithValue("$id", invoiceId);
        invoice.Parameters.AddWithValue("$amount", amount);
        invoice.Parameters.AddWithValue("$method", method.Trim());
        await invoice.ExecuteNonQueryAsync();
        invoice = connection.CreateCommand();
        invoice.Transaction = transaction;
        invoice.CommandText = "SELECT last_insert_rowid();";
        long paymentId = Convert.ToInt64(await invoice.ExecuteScalarAsync());
        // The status is worked out from the values read in this transaction plus the new amount,
        // not by reading the table again.
        string status = alreadyPaid + amount >= total ? "Payée" : "Partiellement payée";
        invoice = connection.CreateCommand();
        invoice.Transaction = transaction;
        invoice.CommandText = "UPDATE invoices SET status=$status WHERE id=$id;";
        invoice.Parameters.AddWithValue("$status", status);
        invoice.Parameters.AddWithValue("$id", invoiceId);
        await invoice.ExecuteNonQueryAsync();
        invoice = connection.CreateCommand();
        invoice.Transaction = transaction;
        // The amount is written with two decimals and invariant culture, so details such as
        // "amount=12.50" read the same on any machine.
        invoice.CommandText = "INSERT INTO audit_log(action, entity, actor, details) VALUES('PAYMENT_RECORDED','invoice',$actor,$details);";
        invoice.Parameters.AddWithValue("$actor", string.IsNullOrWhiteSpace(actor)?"unknown":actor.Trim());
        invoice.Parameters.AddWithValue("$details", $"invoice_id={invoiceId}; payment_id={paymentId}; amount={amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}; method={method.Trim()}");
        await invoice.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
        return paymentId;
    }

    /// <summary>
    /// Each payment is joined with its refunds and grouped, and a payment is kept while the
    /// refunded sum is below the paid amount. The fifth value is the amount already refunded. For
    /// example, a payment of 40 with 15 refunded is listed, and 25 remains refundable.
    /// </summary>
    public async Task<List<RefundChoice>> GetRefundablePaymentsAsync()
    {
        var items = new List<RefundChoice>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT p.id, p.invoice_id, i.patient_name, p.amount, COALESCE(SUM(r.amount),0), p.method
FROM payments p
JOIN invoices i ON i.id=p.invoice_id
LEFT JOIN refunds r ON r.payment_id=p.id
GROUP BY p.id
HAVING p.amount > COALESCE(SUM(r.amount),0)
ORDER BY p.id DESC;
""";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(new RefundChoice(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetDecimal(3), reader.GetDecimal(4), reader.GetString(5)));
        return items;
    }

    /// <summary>
    /// Records a refund against one payment, capped at that payment's unrefunded remainder. It then
    /// recomputes the invoice status from net paid and appends an audit entry, all in one
    /// transaction. The reason must be non-blank and at most 250 characters after trimming.
    /// </summary>
    public async Task<long> RecordRefundAsync(long paymentId, decimal amount, string method, string reason, string? actor = null)
    {
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "Le remboursement doit être positif.");
        if (string.IsNullOrWhiteSpace(method)) throw new ArgumentException("Le moyen de remboursement est obligatoire.", nameof(method));
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 250) throw new ArgumentException("Le motif du remboursement est obligatoire et limité à 250 caractères.", nameof(reason));
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();

        var payment = connection.CreateCommand();
        payment.Transaction = transaction;
        payment.CommandText = "SELECT invoice_id, amount FROM payments WHERE id=$id;";
        payment.Parameters.AddWithValue("$id", paymentId);
        long invoiceId;
        decimal originalAmount;
        // The payment row gives both the invoice to update afterwards and the cap on refunds. A
        // missing payment throws before anything is written.
        await using (var reader = await payment.ExecuteReaderAsync())
        {
            if (!await reader.ReadAsync()) throw new KeyNotFoundException("Paiement introuvable.");
            invoiceId = reader.GetInt64(0); originalAmount = reader.GetDecimal(1);
        }
        payment = connection.CreateCommand();
        payment.Transaction = transaction;
        payment.CommandText = "SELECT COALESCE(SUM(amount),0) FROM refunds WHERE payment_id=$id;";
        payment.Parameters.AddWithValue("$id", paymentId);
        var value = await payment.ExecuteScalarAsync();
        decimal alreadyRefunded = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        // For example, a payment of 40 with 15 already refunded accepts at most 25. A request for
        // 26 throws.
        if (amount > originalAmount - alreadyRefunded) throw new InvalidOperationException("Le remboursement dépasse le montant encore remboursable de ce paiement.");

        payment = connection.CreateCommand();
        payment.Transaction = transaction;
        payment.CommandText = "INSERT INTO refunds(payment_id,amount,method,reason) VALUES($payment,$amount,$method,$reason);";
        payment.Parameters.AddWithValue("$payment", paymentId); payment.Parameters.AddWithValue("$amount", amount);
        payment.Parameters.AddWithValue("$method", method.Trim()); payment.Parameters.AddWithValue("$reason", reason.Trim());
        await payment.ExecuteNonQueryAsync();
        var idCommand = connection.CreateCommand();
        idCommand.Transaction = transaction;
        idCommand.CommandText = "SELECT last_insert_rowid();";
        value = await idCommand.ExecuteScalarAsync();
        long refundId = Convert.ToInt64(value);

        // The invoice total and net paid are read after the refund insert, within the same
        // transaction, so the new refund is already counted in net paid.
        payment = connection.CreateCommand();
        payment.Transaction = transaction;
        payment.CommandText = "SELECT amount FROM invoices WHERE id=$id;";
        payment.Parameters.AddWithValue("$id", invoiceId);
        value = await payment.ExecuteScalarAsync();
        decimal invoiceTotal = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        payment = connection.CreateCommand();
        payment.Transaction = transaction;
        payment.CommandText = """
SELECT COALESCE((SELECT SUM(amount) FROM payments WHERE invoice_id=$id),0)
     - COALESCE((SELECT SUM(r.amount) FROM refunds r JOIN payments p ON p.id=r.payment_id WHERE p.invoice_id=$id),0);
""";
        payment.Parameters.AddWithValue("$id", invoiceId);
        value = await payment.ExecuteScalarAsync();
        decimal netPaid = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        // Zero or less goes back to À payer, reaching the total is Payée, and anything in between
        // is partial. For example, invoice 100, payments 100 and a refund of 30 give 70, so the
        // status becomes Partiellement payée.
        string status = netPaid <= 0 ? "À payer" : netPaid >= invoiceTotal ? "Payée" : "Partiellement payée";
        payment = connection.CreateCommand();
        payment.Transaction = transaction;
        payment.CommandText = "UPDATE invoices SET status=$status WHERE id=$id;";
        payment.Parameters.AddWithValue("$status", status); payment.Parameters.AddWithValue("$id", invoiceId);
        await payment.ExecuteNonQueryAsync();
        payment = connection.CreateCommand();
        payment.Transaction = transaction;
        payment.CommandText = "INSERT INTO audit_log(action,entity,actor,details) VALUES('REFUND_RECORDED','invoice',$actor,$details);";
        payment.Parameters.AddWithValue("$actor", string.IsNullOrWhiteSpace(actor)?"unknown":actor.Trim());
        // The details format matches the payment audit entry, with payment and refund ids and the
        // amount in two invariant decimals.
        payment.Parameters.AddWithValue("$details", $"payment_id={paymentId}; refund_id={refundId}; amount={amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}; method={method.Trim()}");
        await payment.ExecuteNonQueryAsync();
        await transaction.CommitAsync();
        return refundId;
    }

    /// <summary>
    /// Writes a plain-text receipt for one refund, joined from refund to payment to invoice, and
    /// returns the file path. The file is named refund-&lt;id&gt;-&lt;UTC yyyyMMddHHmmss&gt;.txt
    /// under Documents/TalnoTix-Receipts and written as UTF-8 without a byte-order mark. A second
    /// receipt for the same refund in the same second overwrites the first.
    /// </summary>
    public async Task<string> CreateRefundReceiptAsync(long refundId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT r.id, p.id, i.patient_name, i.description, r.amount, i.currency, r.method, r.reason, r.refunded_at
FROM refunds r JOIN payments p ON p.id=r.payment_id JOIN invoices i ON i.id=p.invoice_id
WHERE r.id=$id;
""";
        command.Parameters.AddWithValue("$id", refundId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new KeyNotFoundException("Remboursement introuvable pour générer le reçu.");
        string receipt = string.Join(Environment.NewLine,
            "TALNOTIX — REÇU DE REMBOURSEMENT",
            "===================================",
            $"Remboursement n° : {reader.GetInt64(0)}",
            $"Paiement d'origine n° : {reader.GetInt64(1)}",
            "Patient : " + reader.GetString(2),
            "Description : " + reader.GetString(3),
            "Montant remboursé : " + reader.GetDecimal(4).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + reader.GetString(5),
            "Moyen : " + reader.GetString(6),
            "Motif : " + reader.GetString(7),
            "Date : " + reader.GetString(8), "",
            "Document généré localement. Conservez-le de manière sécurisée.");
        // The reader is closed once every field has been copied into the string, so the file is
        // written after the database read has ended.
        await reader.DisposeAsync();
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "TalnoTix-Receipts");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, $"refund-{refundId}-{DateTime.UtcNow:yyyyMMddHHmmss}.txt");
        await File.WriteAllTextAsync(path, receipt, new System.Text.UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Collects label/value pairs for one payment and hands them to WritePrintableReceiptAsync. The
    /// HTML file uses the prefix "receipt", as the text receipt does, but ends in .html.
    /// </summary>
    public async Task<string> CreatePrintableReceiptAsync(long paymentId)
    {
        var fields = new List<(string Key, string Value)>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT p.id, p.invoice_id, i.patient_name, i.description, p.amount, i.currency, p.method, p.paid_at
FROM payments p JOIN invoices i ON i.id=p.invoice_id WHERE p.id=$id;
""";
        command.Parameters.AddWithValue("$id", paymentId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new KeyNotFoundException("Paiement introuvable pour générer le reçu imprimable.");
        // Ids are formatted with invariant culture so receipts look the same on any machine.
        fields.Add(("Reçu n°", reader.GetInt64(0).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        fields.Add(("Facture n°", reader.GetInt64(1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        fields.Add(("Patient", reader.GetString(2)));
        fields.Add(("Description", reader.GetString(3)));
        fields.Add(("Montant reçu", reader.GetDecimal(4).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + reader.GetString(5)));
        fields.Add(("Moyen de paiement", reader.GetString(6)));
        fields.Add(("Date", reader.GetString(7)));
        await reader.DisposeAsync();
        return await WritePrintableReceiptAsync("Reçu de paiement", fields, "receipt", paymentId);
    }

    /// <summary>
    /// Builds the same content as the text refund receipt, as label/value pairs for the HTML
    /// writer, with the prefix "refund".
    /// </summary>
    public async Task<string> CreatePrintableRefundReceiptAsync(long refundId)
    {
        var fields = new List<(string Key, string Value)>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT r.id, p.id, i.patient_name, i.description, r.amount, i.currency, r.method, r.reason, r.refunded_at
FROM refunds r JOIN payments p ON p.id=r.payment_id JOIN invoices i ON i.id=p.invoice_id
WHERE r.id=$id;
""";
        command.Parameters.AddWithValue("$id", refundId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new KeyNotFoundException("Remboursement introuvable pour générer le reçu imprimable.");
        fields.Add(("Remboursement n°", reader.GetInt64(0).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        fields.Add(("Paiement d'origine n°", reader.GetInt64(1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        fields.Add(("Patient", reader.GetString(2)));
        fields.Add(("Description", reader.GetString(3)));
        fields.Add(("Montant remboursé", reader.GetDecimal(4).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + reader.GetString(5)));
        fields.Add(("Moyen de remboursement", reader.GetString(6)));
        fields.Add(("Motif", reader.GetString(7)));
        fields.Add(("Date", reader.GetString(8)));
        await reader.DisposeAsync();
        return await WritePrintableReceiptAsync("Reçu de remboursement", fields, "refund", refundId);
    }

    /// <summary>
    /// Builds a self-contained HTML page with inline styles: a table with one row per field and a
    /// button that calls window.print(). The print styles hide the button. The title and each key
    /// and value are HTML-encoded, so a patient name containing &lt; or &amp; appears as text
    /// instead of markup.
    /// </summary>
    private static async Task<string> WritePrintableReceiptAsync(string title, IReadOnlyList<(string Key,string Value)> fields, string prefix, long id)
    {
        string rows = string.Join("", fields.Select(field => "<tr><th>" + System.Net.WebUtility.HtmlEncode(field.Key) + "</th><td>" + System.Net.WebUtility.HtmlEncode(field.Value) + "</td></tr>"));
        string html = "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>" + System.Net.WebUtility.HtmlEncode(title) + "</title>" +
            "<style>body{font-family:Arial,sans-serif;color:#171717;margin:0;padding:32px;background:#f3f4f6}.receipt{max-width:760px;margin:auto;background:white;border:1px solid #ddd;padding:32px;border-top:10px solid #A8E66B}" +
            "h1{margin:0;color:#171717}h2{margin-top:8px;font-weight:normal;color:#555}table{width:100%;border-collapse:collapse;margin-top:28px}th,td{text-align:left;padding:12px;border-bottom:1px solid #ddd;vertical-align:top}th{width:34%;background:#f8f8f8}" +
            ".print{margin-top:24px;padding:12px 18px;background:#FFD43B;border:0;cursor:pointer}@media print{body{background:white;padding:0}.receipt{border:0;border-top:8px solid #A8E66B;max-width:none}.print{display:none}}</style></head><body>" +
            "<main class=\"receipt\"><h1>TalnoTix</h1><h2>" + System.Net.WebUtility.HtmlEncode(title) + "</h2><table>" + rows + "</table><p>Document généré localement. Conservez-le de manière sécurisée.</p><button class=\"print\" onclick=\"window.print()\">Imprimer / Enregistrer en PDF</button></main></body></html>";
        // HTML receipts go to the same folder as the text receipts. The file name is
        // <prefix>-<id>-<UTC timestamp>.html.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "TalnoTix-Receipts");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, $"{prefix}-{id}-{DateTime.UtcNow:yyyyMMddHHmmss}.html");
        await File.WriteAllTextAsync(path, html, new System.Text.UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Writes the plain-text version of a payment receipt. It shares the folder and name pattern
    /// with CreateRefundReceiptAsync, using the prefix "receipt" and a .txt extension.
    /// </summary>
    public async Task<string> CreateReceiptAsync(long paymentId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT p.id, p.invoice_id, i.patient_name, i.description, p.amount, i.currency, p.method, p.paid_at
FROM payments p JOIN invoices i ON i.id=p.invoice_id WHERE p.id=$id;
""";
        command.Parameters.AddWithValue("$id", paymentId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new KeyNotFoundException("Paiement introuvable pour générer le reçu.");
        string receipt = string.Join(Environment.NewLine,
            "TALNOTIX — REÇU DE PAIEMENT",
            "================================",
            $"Reçu n° : {reader.GetInt64(0)}",
            $"Facture n° : {reader.GetInt64(1)}",
            "Patient : " + reader.GetString(2),
            "Description : " + reader.GetString(3),
            "Montant reçu : " + reader.GetDecimal(4).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + reader.GetString(5),
            "Moyen de paiement : " + reader.GetString(6),
            "Date : " + reader.GetString(7), "",
            "Document généré localement. Conservez-le de manière sécurisée.");
        await reader.DisposeAsync();
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "TalnoTix-Receipts");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, $"receipt-{paymentId}-{DateTime.UtcNow:yyyyMMddHHmmss}.txt");
        await File.WriteAllTextAsync(path, receipt, new System.Text.UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Runs caller-supplied SQL that should return one number and reports whether that number is
    /// above zero. A null parameter value is sent as DBNull. If the query returns no row, the null
    /// scalar converts to 0, giving false.
    /// </summary>
    public async Task<bool> ExistsAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        return Convert.ToInt64(await command.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Appends one audit row through ExecuteAsync on its own connection, so it is not part of any
    /// other method's transaction. A blank actor becomes "unknown" and null details become an empty
    /// string.
    /// </summary>
    public async Task WriteAuditAsync(string action, string entity, string? actor = null, string? details = null)
    {
        await ExecuteAsync(
            "INSERT INTO audit_log(action, entity, actor, details) VALUES($action, $entity, $actor, $details)",
            ("$action", action),
            ("$entity", entity),
            ("$actor", string.IsNullOrWhiteSpace(actor) ? "unknown" : actor.Trim()),
            ("$details", details ?? ""));
    }

    /// <summary>
    /// Runs one caller-supplied statement with named parameters on a fresh connection, sending null
    /// values as DBNull.
    /// </summary>
    public async Task ExecuteAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Calls map once for each row while the reader sits on that row. map should copy what it needs
    /// into the returned string and not keep the reader, which is closed when this method returns.
    /// </summary>
    public async Task<List<string>> GetRowsAsync(string sql, Func<SqliteDataReader,string> map, params (string Name, object Value)[] parameters)
    {
        var rows = new List<string>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) rows.Add(map(reader));
        return rows;
    }
/// <summary>
/// Runs InitializeAsync first so the schema is current. A FULL WAL checkpoint then writes any
/// pending log content into the main file, so copying that single file captures the data. The copy
/// goes to Documents/TalnoTix-Backups with a local-time stamp. Because overwrite is false, two
/// backups in the same second make File.Copy throw an IOException.
/// </summary>
public async Task<string> CreateBackupAsync()
{
    await InitializeAsync();
    
    await using (var connection = new SqliteConnection(ConnectionString))
    {
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(FULL);";
        await command.ExecuteNonQueryAsync();
    }
    
    var backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "TalnoTix-Backups");
    Directory.CreateDirectory(backupDir);
    var backupPath = Path.Combine(backupDir, $"talnotix-{DateTime.Now:yyyyMMdd-HHmmss}.db");
    File.Copy(_path, backupPath, overwrite: false);
    return backupPath;
}

/// <summary>
/// Checks the chosen file before touching the live database. It must exist, differ from the active
/// file, pass SQLite's integrity check and contain a patients table. The method then takes a safety
/// backup, swaps the file in, and reruns InitializeAsync so the restored data gets the current
/// schema and migrations. It returns the safety backup's path.
/// </summary>
public async Task<string> RestoreBackupAsync(string sourcePath)
{
    if (string.IsNullOrWhiteSpace(sourcePath)) throw new ArgumentException("Le chemin de sauvegarde est obligatoire.", nameof(sourcePath));
    sourcePath = Path.GetFullPath(sourcePath);
    if (!File.Exists(sourcePath)) throw new FileNotFoundException("Le fichier de sauvegarde est introuvable.", sourcePath);
    // Paths are compared after GetFullPath and ignoring case. This stops the active database from
    // being copied onto itself.
    if (string.Equals(sourcePath, Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choisissez un fichier de sauvegarde différent de la base active.");
    // The source is opened read-only and with pooling off, so closing the connection below
    // releases the file instead of leaving it in a pool.
    var sourceString = new SqliteConnectionStringBuilder { DataSource = sourcePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
    await using (var source = new SqliteConnection(sourceString))
    {
        await source.OpenAsync();
        await using var integrity = source.CreateCommand();
        integrity.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single value "ok" when it finds no problem, and otherwise
        // returns its first problem, which fails this comparison.
        if (!string.Equals(Convert.ToString(await integrity.ExecuteScalarAsync()), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("La sauvegarde SQLite est invalide ou endommagée.");
        await using var tables = source.CreateCommand();
        // Exactly one table named patients is the only shape check made. The other tables are
        // created or upgraded by InitializeAsync afterwards.
        tables.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='patients';";
        if (Convert.ToInt32(await tables.ExecuteScalarAsync()) != 1)
            throw new InvalidDataException("Ce fichier ne contient pas le schéma TalnoTix attendu.");
    }
    // The safety copy is made before any destructive step. If it fails, the active file, its side
    // files and the pools are left untouched.
    var safetyCopy = await CreateBackupAsync();
    // This closes pooled connections to the active file so the file and its side files can be
    // deleted and replaced.
    SqliteConnection.ClearAllPools();
    // The -wal and -shm files belong to the current database. They are removed before the copy so
    // leftover log content is not applied to the restored file.
    foreach (var suffix in new[] { "-wal", "-shm" })
    {
        var sidecar = _path + suffix;
        if (File.Exists(sidecar)) File.Delete(sidecar);
    }
    File.Copy(sourcePath, _path, overwrite: true);
    // The flag is cleared so InitializeAsync really runs against the restored file instead of
    // returning early.
    _initialized = false;
    await InitializeAsync();
    return safetyCopy;
}

    /// <summary>
    /// Matches the search text anywhere in the name or phone with LIKE, which SQLite compares
    /// case-insensitively for ASCII letters by default. An empty search matches every patient,
    /// since "%" + "" + "%" becomes "%%". A % or _ typed by the user acts as a wildcard. Results
    /// are ordered by name.
    /// </summary>
    public async Task<List<PatientRow>> SearchPatientsAsync(string search)
    {
        var rows = new List<PatientRow>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, name, phone, birth_date, gender, notes FROM patients WHERE name LIKE $q OR phone LIKE $q ORDER BY name";
        command.Parameters.AddWithValue("$q", "%" + search + "%");
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) rows.Add(new PatientRow(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5)));
        return rows;
    }
}
