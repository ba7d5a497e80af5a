/*
 * Checks an appointment in place and throws ArgumentException with a French message at the first
 * rule that fails. It also normalizes the appointment: a blank Status becomes the default and
 * Reason is trimmed, with null turned into empty.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Validation;

public static class AppointmentValidator
{
    /// <summary>
    /// Ordinal comparison, so a status must match case and accents exactly; "confirmé" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedStatuses = new(StringComparer.Ordinal)
    {
        "Planifié",
        "Confirmé",
        "Arrivé",
        "Terminé",
        "Annulé"
    };

    public const int MaxReasonLength = 250;

    public static void Validate(Appointment appointment, bool requireId = false)
    {
        ArgumentNullException.ThrowIfNull(appointment);

        // The Id is checked only when requireId is true, so an unsaved appointment with Id 0
        // passes.
        if (requireId && appointment.Id <= 0)
        {
            throw new ArgumentException("L'identifiant du rendez-vous est invalide.");
        }

        if (appointment.PatientId is null || appointment.PatientId == Guid.Empty)
        {
            throw new ArgumentException("Un patient doit être sélectionné.");
        }

        if (appointment.ScheduledAt == default)
        {
            throw new ArgumentException("La date du rendez-vous est obligatoire.");
        }

        // Length is measured after trimming, so 252 characters with a leading and a trailing space
        // pass; a null Reason skips the check.
        if (appointment.Reason?.Trim().Length > MaxReasonLength)
        {
            throw new ArgumentException($"Le motif ne doit pas dépasser {MaxReasonLength} caractères.");
        }

        if (string.IsNullOrWhiteSpace(appointment.Status))
        {
            appointment.Status = "Planifié";
        }

        if (!AllowedStatuses.Contains(appointment.Status))
        {
            throw new ArgumentException("Le statut du rendez-vous n'est pas reconnu.");
        }

        appointment.Reason = appointment.Reason?.Trim() ?? string.Empty;
    }
}
