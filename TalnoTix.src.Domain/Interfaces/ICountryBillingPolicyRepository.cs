/*
 * Declares storage for per-country billing policies; the lookup by country code returns a
 * non-nullable policy, unlike the nullable patient and user lookups.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Interfaces;

public interface ICountryBillingPolicyRepository
{
    Task SaveAsync(CountryBillingPolicy policy, CancellationToken cancellationToken = default);
    Task<CountryBillingPolicy> GetByCountryAsync(string countryCode, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CountryBillingPolicy>> GetAllAsync(CancellationToken cancellationToken = default);
}
