/*
 * Mutable consultation data. ConsultationValidator requires both Ids and non-blank notes or
 * diagnosis.
 */
namespace TalnoTix.src.Domain.Entities;

public class Consultation
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public Guid PractitionerId { get; set; }
    public DateTime ConsultationDateUtc { get; set; }
    public string? ClinicalNotes { get; set; }
    public string? Diagnosis { get; set; }
    public string? PractitionerName { get; set; }
}
