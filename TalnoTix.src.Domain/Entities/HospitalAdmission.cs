/*
 * Immutable admission record; a null DischargedAtUtc leaves discharge unset.
 */
namespace TalnoTix.src.Domain.Entities;

public sealed record HospitalAdmission(
    Guid Id,
    Guid PatientId,
    DateTime AdmittedAtUtc,
    string Service,
    string Reason,
    DateTime? DischargedAtUtc = null);
