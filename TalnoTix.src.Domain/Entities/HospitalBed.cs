/*
 * Immutable bed record located by ward, room and bed; active by default.
 */
namespace TalnoTix.src.Domain.Entities;

public sealed record HospitalBed(
    Guid Id,
    string Ward,
    string RoomNumber,
    string BedNumber,
    bool IsActive = true);
