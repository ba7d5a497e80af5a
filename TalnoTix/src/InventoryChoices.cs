/*
 * Holds medicine and batch data whose text forms show stock against its threshold, and batch
 * expiry.
 */
namespace TalnoTix;

internal sealed record MedicineChoice(
    long Id,
    string Name,
    int Quantity,
    string Unit,
    int MinimumQuantity)
{
    public override string ToString() => $"{Name} · stock {Quantity} {Unit} · seuil {MinimumQuantity}";
}

internal sealed record MedicineBatchChoice(
    long Id,
    long MedicineId,
    string BatchNumber,
    int Quantity,
    string? ExpiryDate,
    string Supplier)
{
    /// <summary>
    /// A null expiry date prints as the fixed word for unknown.
    /// </summary>
    public override string ToString() => $"{BatchNumber} · quantité {Quantity} · péremption {ExpiryDate ?? "inconnue"} · {Supplier}";
}
