/*
 * Checks a consultation in place and throws ArgumentException with a French message at the first
 * rule that fails. On success it trims the practitioner name and turns blank notes or diagnosis
 * into null.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Validation;

public static class ConsultationValidator
{
    public const int MaxPractitionerNameLength = 150;
    public const int MaxClinicalNotesLength = 4000;
    public const int MaxDiagnosisLength = 1000;

    public static void Validate(Consultation consultation)
    {
        ArgumentNullException.ThrowIfNull(consultation);

        if (consultation.PatientId == Guid.Empty || consultation.PractitionerId == Guid.Empty)
        {
            throw new ArgumentException("Le patient et le professionnel doivent être identifiés.");
        }

        if (consultation.ConsultationDateUtc == default)
        {
            throw new ArgumentException("La date de consultation est obligatoire.");
        }

        // Any non-UTC value, Unspecified included, is read as local time and converted, so the
        // stored date ends up UTC. This change stays even if a later check throws.
        if (consultation.ConsultationDateUtc.Kind != DateTimeKind.Utc)
        {
            consultation.ConsultationDateUtc = DateTime.SpecifyKind(consultation.ConsultationDateUtc, DateTimeKind.Local).ToUniversalTime();
        }

        // The future check runs after conversion, so it compares two UTC values.
        if (consultation.ConsultationDateUtc > DateTime.UtcNow)
        {
            throw new ArgumentException("La date de consultation ne peut pas être dans le futur.");
        }

        if (string.IsNullOrWhiteSpace(consultation.PractitionerName) ||
            consultation.PractitionerName.Trim().Length > MaxPractitionerNameLength)
        {
            throw new ArgumentException($"Le nom du professionnel est obligatoire et ne doit pas dépasser {MaxPractitionerNameLength} caractères.");
        }

        // At least one of the two texts must be non-blank; the other may be empty.
        if (string.IsNullOrWhiteSpace(consultation.ClinicalNotes) && string.IsNullOrWhiteSpace(consultation.Diagnosis))
        {
            throw new ArgumentException("Le résumé ou le diagnostic de la consultation est obligatoire.");
        }

        // Limits apply to the trimmed text, which matches what is stored at the end.
        if (consultation.ClinicalNotes?.Trim().Length > MaxClinicalNotesLength)
        {
            throw new ArgumentException($"Le résumé ne doit pas dépasser {MaxClinicalNotesLength} caractères.");
        }

        if (consultation.Diagnosis?.Trim().Length > MaxDiagnosisLength)
        {
            throw new ArgumentException($"Le diagnostic ne doit pas dépasser {MaxDiagnosisLength} caractères.");
        }

        // Normalization comes last, so a throw above leaves these three fields untouched.
        consultation.PractitionerName = consultation.PractitionerName.Trim();
        consultation.ClinicalNotes = NormalizeOptional(consultation.ClinicalNotes);
        consultation.Diagnosis = NormalizeOptional(consultation.Diagnosis);
    }

    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
