/*
 * Immutable lab order, optionally linked to a consultation; starts with default status and no
 * result.
 */
namespace TalnoTix.src.Domain.Entities;

public sealed record LaboratoryOrder(
    Guid Id,
    Guid PatientId,
    Guid? ConsultationId,
    string TestName,
    string RequestedBy,
    DateTime RequestedAtUtc,
    string Status = "Demandée",
    string? Result = null,
    DateTime? ResultedAtUtc = null);
