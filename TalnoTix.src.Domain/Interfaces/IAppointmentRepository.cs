/*
 * Declares asynchronous storage for appointments keyed by long ids, with a patient-and-time
 * conflict check alongside add, update and cancel.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Interfaces;

public interface IAppointmentRepository
{
    Task<IReadOnlyList<Appointment>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The optional id lets a caller leave one existing appointment out of the check, such as the
    /// one being updated.
    /// </summary>
    Task<bool> HasConflictAsync(Guid patientId, DateTime scheduledAt, long? excludingAppointmentId = null, CancellationToken cancellationToken = default);
    Task AddAsync(Appointment appointment, CancellationToken cancellationToken = default);
    Task UpdateAsync(Appointment appointment, CancellationToken cancellationToken = default);
    Task CancelAsync(long appointmentId, CancellationToken cancellationToken = default);
}
