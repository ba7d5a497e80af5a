/*
 * Holds finance data with a text form for picking a refund payment or an invoice.
 */
namespace TalnoTix;

internal sealed record RefundChoice(long PaymentId, long InvoiceId, string PatientName, decimal OriginalAmount, decimal Refunded, string OriginalMethod)
{
    /// <summary>
    /// Refundable remainder: 100 paid with 30 already refunded gives 70.
    /// </summary>
    public decimal Available => OriginalAmount - Refunded;
    public override string ToString() => $"Paiement #{PaymentId} · Facture #{InvoiceId} · {PatientName} · remboursable {Available:0.00} · {OriginalMethod}";
}

internal sealed record InvoiceChoice(long Id, string PatientName, string Description, decimal Total, string Currency, decimal Paid)
{
    /// <summary>
    /// The balance shown is Total minus Paid, to two decimals.
    /// </summary>
    public override string ToString() => $"Facture #{Id} · {PatientName} · Solde {Total - Paid:0.00} {Currency}";
}
