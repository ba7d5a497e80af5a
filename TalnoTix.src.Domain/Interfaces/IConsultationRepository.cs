/*
 * Declares asynchronous reads of all consultations or of one patient's, and adding one; no update
 * or removal is declared.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Interfaces;

public interface IConsultationRepository
{
    Task<IReadOnlyList<Consultation>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Consultation>> GetForPatientAsync(Guid patientId, CancellationToken cancellationToken = default);
    Task AddAsync(Consultation consultation, CancellationToken cancellationToken = default);
}
