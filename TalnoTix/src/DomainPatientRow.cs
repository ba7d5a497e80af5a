/*
 * Wraps a patient entity; its text form is full name and phone.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix;

internal sealed record DomainPatientRow(Patient Patient)
{
    public override string ToString() => Patient.FullName + " · " + Patient.PhoneNumber;
}
