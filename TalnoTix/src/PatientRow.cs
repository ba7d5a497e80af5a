/*
 * Flat patient record; its text shows id, name and phone only.
 */
namespace TalnoTix;

internal sealed record PatientRow(long Id, string Name, string? Phone, string? BirthDate, string? Gender, string? Notes)
{
    public override string ToString() => $"#{Id} · {Name} · {Phone}";
}
