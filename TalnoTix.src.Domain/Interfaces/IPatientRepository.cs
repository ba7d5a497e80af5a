/*
 * Declares asynchronous storage for patients keyed by Guid, with a search taking a single query
 * string.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Interfaces;

public interface IPatientRepository
{
    /// <summary>
    /// Returns a nullable patient, so callers must handle an id with no match.
    /// </summary>
    Task<Patient?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Patient>> SearchAsync(string query, CancellationToken cancellationToken = default);
    Task AddAsync(Patient patient, CancellationToken cancellationToken = default);
    Task UpdateAsync(Patient patient, CancellationToken cancellationToken = default);
}
