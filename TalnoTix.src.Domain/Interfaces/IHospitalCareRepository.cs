/*
 * Declares asynchronous storage for inpatient care: admitting patients to beds, discharging them,
 * adding and listing beds, and ordering lab tests and recording their results.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix.src.Domain.Interfaces;

public interface IHospitalCareRepository
{
    /// <summary>
    /// Takes separate values instead of an admission entity and returns the new admission's Guid,
    /// which DischargeAsync expects.
    /// </summary>
    Task<Guid> AdmitAsync(Guid patientId, Guid bedId, DateTime admittedAtUtc, string service, string reason, CancellationToken cancellationToken = default);
    Task DischargeAsync(Guid admissionId, DateTime dischargedAtUtc, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HospitalAdmission>> GetAdmissionsAsync(bool includeDischarged = true, CancellationToken cancellationToken = default);
    Task<Guid> AddBedAsync(HospitalBed bed, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<HospitalBed>> GetAvailableBedsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable consultationId allows a lab request with no consultation, and the returned Guid
    /// is what RecordLabResultAsync takes.
    /// </summary>
    Task<Guid> RequestLabTestAsync(Guid patientId, Guid? consultationId, string testName, string requestedBy, CancellationToken cancellationToken = default);
    Task RecordLabResultAsync(Guid orderId, string result, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LaboratoryOrder>> GetLabOrdersAsync(Guid? patientId = null, CancellationToken cancellationToken = default);
}
