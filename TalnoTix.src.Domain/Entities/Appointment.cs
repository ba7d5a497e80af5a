/*
 * Mutable appointment data. The patient is an optional Guid, and every text field starts as a
 * non-null string.
 */
namespace TalnoTix.src.Domain.Entities;

public sealed class Appointment
{
    public long Id { get; set; }
    public Guid? PatientId { get; set; }
    public DateTime ScheduledAt { get; set; }
    public string PatientName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// New appointments start in a status that AppointmentValidator accepts, and the validator puts
    /// this value back when Status is blank.
    /// </summary>
    public string Status { get; set; } = "Planifié";
    public string DoctorName { get; set; } = string.Empty;
    public string ChiefComplaint { get; set; } = string.Empty;
    public string TriageNotes { get; set; } = string.Empty;
    public string Vitals { get; set; } = string.Empty;
}
