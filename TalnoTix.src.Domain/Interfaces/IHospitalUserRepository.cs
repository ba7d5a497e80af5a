/*
 * Declares asynchronous storage for hospital users, with a count and a dedicated method for the
 * initial administrator next to the ordinary AddAsync.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Interfaces;

public interface IHospitalUserRepository
{
    Task<IReadOnlyList<HospitalUser>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<int> CountAsync(CancellationToken cancellationToken = default);
    Task CreateInitialAdministratorAsync(HospitalUser user, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result means callers must handle an unknown username.
    /// </summary>
    Task<HospitalUser?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default);
    Task AddAsync(HospitalUser user, CancellationToken cancellationToken = default);
    Task UpdateLastKnownStateAsync(HospitalUser user, CancellationToken cancellationToken = default);
}
