/*
 * Wraps an appointment entity so its text form is one line: id, patient, time to the minute,
 * reason and status.
 */
using TalnoTix.src.Domain.Entities;

namespace TalnoTix;

internal sealed record DomainAppointmentRow(Appointment Appointment)
{
    public override string ToString() => $"#{Appointment.Id} · {Appointment.PatientName} · {Appointment.ScheduledAt:yyyy-MM-dd HH:mm} · {Appointment.Reason} · {Appointment.Status}";
}
