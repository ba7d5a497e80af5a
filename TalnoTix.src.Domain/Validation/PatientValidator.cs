/*
 * Normalizes a patient's text fields in place, then checks lengths and the birth date, throwing
 * ArgumentException with a French message at the first failure. Because trimming happens first,
 * the patient stays normalized even when validation throws.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Validation;

public static class PatientValidator
{
    public const int MaxFullNameLength = 150;
    public const int MaxPhoneLength = 30;
    public const int MaxSexLength = 30;
    public const int MaxNotesLength = 2000;
    public const int MaxPatientNumberLength = 40;

    public static void Validate(Patient patient)
    {
        ArgumentNullException.ThrowIfNull(patient);

        // Required texts become empty strings rather than null, so the length checks below need no
        // null handling.
        patient.PatientNumber = patient.PatientNumber?.Trim() ?? string.Empty;
        patient.FirstName = patient.FirstName?.Trim() ?? string.Empty;
        patient.LastName = patient.LastName?.Trim() ?? string.Empty;
        patient.PhoneNumber = NormalizeOptional(patient.PhoneNumber);
        patient.Sex = NormalizeOptional(patient.Sex);
        patient.Notes = NormalizeOptional(patient.Notes);

        if (patient.PatientNumber.Length == 0 || patient.PatientNumber.Length > MaxPatientNumberLength)
        {
            throw new ArgumentException($"Le numéro de patient est obligatoire et ne doit pas dépasser {MaxPatientNumberLength} caractères.");
        }

        // Only FirstName must be non-empty; the length limit is checked on FullName rather than on
        // each name part.
        if (patient.FirstName.Length == 0 ||
            patient.FullName.Length > MaxFullNameLength)
        {
            throw new ArgumentException($"Le nom du patient est obligatoire et ne doit pas dépasser {MaxFullNameLength} caractères.");
        }

        // Optional fields are null when blank, so the null-conditional length skips them.
        if (patient.PhoneNumber?.Length > MaxPhoneLength)
        {
            throw new ArgumentException($"Le téléphone ne doit pas dépasser {MaxPhoneLength} caractères.");
        }

        if (patient.Sex?.Length > MaxSexLength)
        {
            throw new ArgumentException($"Le champ sexe ne doit pas dépasser {MaxSexLength} caractères.");
        }

        if (patient.Notes?.Length > MaxNotesLength)
        {
            throw new ArgumentException($"Les notes administratives ne doivent pas dépasser {MaxNotesLength} caractères.");
        }

        // A birth date of today passes; only dates after the local current date are rejected.
        if (patient.DateOfBirth is { } dateOfBirth && dateOfBirth > DateOnly.FromDateTime(DateTime.Today))
        {
            throw new ArgumentException("La date de naissance ne peut pas être dans le futur.");
        }
    }

    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
