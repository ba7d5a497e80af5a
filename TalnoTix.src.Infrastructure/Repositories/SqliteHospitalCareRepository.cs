/*
 * Stores hospital beds, bed admissions and laboratory orders in SQLite, and reads them back. Each
 * public method validates its input first, gets an open connection from OpenAsync, runs
 * parameterized SQL and disposes the connection in a finally block. Guids are stored as "D"
 * strings and timestamps as UTC round-trip "O" strings, which are parsed back with RoundtripKind.
 * A bed counts as occupied while an admission row for it has a null discharged_at_utc, and
 * AdmitAsync, DischargeAsync and GetAvailableBedsAsync all depend on that rule.
 */
using System.Globalization;
using TalnoTix.src.Domain.Entities;
using TalnoTix.src.Domain.Interfaces;
using TalnoTix.src.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace TalnoTix.src.Infrastructure.Repositories;
public sealed class SqliteHospitalCareRepository:IHospitalCareRepository
{
/// <summary>
/// Supplies a new connection for every call and the initialization that OpenAsync awaits. No other
/// state is kept between calls.
/// </summary>
private readonly SqliteConnectionFactory _factory;
public SqliteHospitalCareRepository(SqliteConnectionFactory factory){_factory=factory;}
/// <summary>
/// Admits a patient to a bed and returns the new admission id. The admission time may be at most
/// five minutes ahead of the clock: if it is 10:00 UTC, 10:04 is accepted and 10:06 is rejected.
/// The comparison uses UtcNow whatever the Kind of the value passed in.
/// </summary>
public async Task<Guid> AdmitAsync(Guid patientId,Guid bedId,DateTime admittedAtUtc,string service,string reason,CancellationToken cancellationToken=default){
if(patientId==Guid.Empty||bedId==Guid.Empty)throw new ArgumentException("Le patient et le lit sont obligatoires.");
if(admittedAtUtc==default||admittedAtUtc>DateTime.UtcNow.AddMinutes(5))throw new ArgumentException("La date d'admission est invalide.");
// Both values are trimmed. Service must be 1 to 120 characters. A null or blank reason becomes an
// empty string, which fits the NOT NULL column.
service=Required(service,120,"service");reason=Optional(reason,1000,"reason");
SqliteConnection c=await OpenAsync(cancellationToken);
try{
// The check and the insert share one transaction. If a check throws, the transaction is disposed
// without a commit, so nothing is written.
await using var tx=await c.BeginTransactionAsync(cancellationToken);
// One query returns three counts, and they are tested in order: patient, then active bed, then
// open admissions on that bed. An inactive bed gives the same "not found" error as a missing one.
// The cast is needed because BeginTransactionAsync returns a DbTransaction.
await using(SqliteCommand check=c.CreateCommand()){check.Transaction=(SqliteTransaction)tx;check.CommandText="SELECT (SELECT COUNT(*) FROM domain_patients WHERE id=$patient),\r\n       (SELECT COUNT(*) FROM hospital_beds WHERE id=$bed AND is_active=1),\r\n       (SELECT COUNT(*) FROM hospital_admissions WHERE bed_id=$bed AND discharged_at_utc IS NULL);";check.Parameters.AddWithValue("$patient",patientId.ToString("D"));check.Parameters.AddWithValue("$bed",bedId.ToString("D"));await using var r=await check.ExecuteReaderAsync(cancellationToken);await r.ReadAsync(cancellationToken);if(r.GetInt64(0)==0)throw new KeyNotFoundException("Patient introuvable.");if(r.GetInt64(1)==0)throw new KeyNotFoundException("Lit actif introuvable.");if(r.GetInt64(2)>0)throw new InvalidOperationException("Ce lit est déjà occupé.");}
Guid id=Guid.NewGuid();
// UTC "O" strings have a fixed width and end in Z, so comparing or sorting them as text gives
// chronological order. DischargeAsync and the ORDER BY clauses depend on this. ToUniversalTime
// treats Unspecified values as local time.
await using(SqliteCommand ins=c.CreateCommand()){ins.Transaction=(SqliteTransaction)tx;ins.CommandText="INSERT INTO hospital_admissions(id,patient_id,bed_id,admitted_at_utc,service,reason) VALUES($id,$patient,$bed,$date,$service,$reason);";ins.Parameters.AddWithValue("$id",id.ToString("D"));ins.Parameters.AddWithValue("$patient",patientId.ToString("D"));ins.Parameters.AddWithValue("$bed",bedId.ToString("D"));ins.Parameters.AddWithValue("$date",admittedAtUtc.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture));ins.Parameters.AddWithValue("$service",service);ins.Parameters.AddWithValue("$reason",reason);await ins.ExecuteNonQueryAsync(cancellationToken);
await tx.CommitAsync(cancellationToken);}return id;
}finally{await c.DisposeAsync();}
}
/// <summary>
/// Closes an admission with a single conditional UPDATE, which also frees the bed. A row count
/// other than 1 throws, and the message does not say which cause applied. Unlike AdmitAsync, there
/// is no check against future dates here.
/// </summary>
public async Task DischargeAsync(Guid admissionId,DateTime dischargedAtUtc,CancellationToken cancellationToken=default)
{
if(admissionId==Guid.Empty||dischargedAtUtc==default)throw new ArgumentException("L'admission et la date de sortie sont obligatoires.");
SqliteConnection c=await OpenAsync(cancellationToken);
try{await using var cmd=c.CreateCommand();
// The three conditions are unknown id, an admission already discharged, and a discharge before
// admission. They all give 0 rows. For example, admitted at 08:00Z and discharged at 07:59Z fails
// the text comparison.
cmd.CommandText="UPDATE hospital_admissions SET discharged_at_utc=$date\r\nWHERE id=$id AND discharged_at_utc IS NULL\r\n  AND $date >= admitted_at_utc;";
cmd.Parameters.AddWithValue("$id",admissionId.ToString("D"));cmd.Parameters.AddWithValue("$date",dischargedAtUtc.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture));
if(await cmd.ExecuteNonQueryAsync(cancellationToken)!=1)throw new InvalidOperationException("Admission introuvable, déjà clôturée ou date de sortie antérieure à l'admission.");
}finally{await c.DisposeAsync();}
}
/// <summary>
/// When includeDischarged is true, $all is 1 and every admission is returned. When it is false,
/// only open admissions are returned. Results are sorted newest admission first. The bed id is not
/// selected.
/// </summary>
public async Task<IReadOnlyList<HospitalAdmission>> GetAdmissionsAsync(bool includeDischarged=true,CancellationToken cancellationToken=default)
{
SqliteConnection c=await OpenAsync(cancellationToken);
try{await using var cmd=c.CreateCommand();
cmd.CommandText="SELECT id,patient_id,admitted_at_utc,service,reason,discharged_at_utc\r\nFROM hospital_admissions WHERE $all=1 OR discharged_at_utc IS NULL ORDER BY admitted_at_utc DESC;";
cmd.Parameters.AddWithValue("$all",includeDischarged?1:0);var rows=new List<HospitalAdmission>();await using var r=await cmd.ExecuteReaderAsync(cancellationToken);
while(await r.ReadAsync(cancellationToken))rows.Add(new HospitalAdmission(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),DateTime.Parse(r.GetString(2),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),r.GetString(3),r.GetString(4),r.IsDBNull(5)?null:DateTime.Parse(r.GetString(5),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)));
return rows;}finally{await c.DisposeAsync();}
}
/// <summary>
/// Inserts a bed and returns its id. The caller's Id is kept unless it is Guid.Empty. Ward, room
/// and bed number are trimmed and length-checked. A duplicate id, or a repeated ward/room/bed
/// combination, breaks a table constraint and the resulting SqliteException propagates.
/// </summary>
public async Task<Guid> AddBedAsync(HospitalBed bed,CancellationToken cancellationToken=default)
{ArgumentNullException.ThrowIfNull(bed);string ward=Required(bed.Ward,100,"Ward"),room=Required(bed.RoomNumber,30,"RoomNumber"),number=Required(bed.BedNumber,30,"BedNumber");
SqliteConnection c=await OpenAsync(cancellationToken);try{Guid id=bed.Id==Guid.Empty?Guid.NewGuid():bed.Id;await using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO hospital_beds(id,ward,room_number,bed_number,is_active) VALUES($id,$ward,$room,$bed,$active);";cmd.Parameters.AddWithValue("$id",id.ToString("D"));cmd.Parameters.AddWithValue("$ward",ward);cmd.Parameters.AddWithValue("$room",room);cmd.Parameters.AddWithValue("$bed",number);cmd.Parameters.AddWithValue("$active",bed.IsActive?1:0);await cmd.ExecuteNonQueryAsync(cancellationToken);return id;}finally{await c.DisposeAsync();}}
/// <summary>
/// Returns active beds that have no open admission. They are sorted as text, so bed "10" comes
/// before bed "2".
/// </summary>
public async Task<IReadOnlyList<HospitalBed>> GetAvailableBedsAsync(CancellationToken cancellationToken=default)
{SqliteConnection c=await OpenAsync(cancellationToken);try{await using var cmd=c.CreateCommand();
cmd.CommandText="SELECT b.id,b.ward,b.room_number,b.bed_number,b.is_active FROM hospital_beds b\r\nWHERE b.is_active=1 AND NOT EXISTS (\r\n  SELECT 1 FROM hospital_admissions a WHERE a.bed_id=b.id AND a.discharged_at_utc IS NULL)\r\nORDER BY b.ward,b.room_number,b.bed_number;";
var rows=new List<HospitalBed>();await using var r=await cmd.ExecuteReaderAsync(cancellationToken);while(await r.ReadAsync(cancellationToken))rows.Add(new HospitalBed(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt64(4)==1));return rows;}finally{await c.DisposeAsync();}}

/// <summary>
/// Creates a lab order with status 'Demandée' and the current UTC time, and returns its id. The
/// consultation id is stored as given, without any lookup.
/// </summary>
public async Task<Guid> RequestLabTestAsync(Guid patientId,Guid? consultationId,string testName,string requestedBy,CancellationToken cancellationToken=default)
{if(patientId==Guid.Empty)throw new ArgumentException("Le patient est obligatoire.");testName=Required(testName,160,"testName");requestedBy=Required(requestedBy,150,"requestedBy");
SqliteConnection c=await OpenAsync(cancellationToken);try{Guid id=Guid.NewGuid();await using var cmd=c.CreateCommand();
// INSERT ... SELECT ... WHERE EXISTS inserts nothing when the patient is missing. The row count
// then acts as the existence check in a single statement.
cmd.CommandText="INSERT INTO laboratory_orders(id,patient_id,consultation_id,test_name,requested_by,requested_at_utc,status)\r\nSELECT $id,$patient,$consultation,$test,$requester,$date,'Demandée'\r\nWHERE EXISTS(SELECT 1 FROM domain_patients WHERE id=$patient);";
cmd.Parameters.AddWithValue("$id",id.ToString("D"));
cmd.Parameters.AddWithValue("$patient",patientId.ToString("D"));
// A null consultation id is passed as DBNull, so the nullable column gets SQL NULL.
cmd.Parameters.AddWithValue("$consultation",consultationId.HasValue?consultationId.Value.ToString("D"):DBNull.Value);cmd.Parameters.AddWithValue("$test",testName);cmd.Parameters.AddWithValue("$requester",requestedBy);cmd.Parameters.AddWithValue("$date",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture));
if(await cmd.ExecuteNonQueryAsync(cancellationToken)!=1)throw new KeyNotFoundException("Patient introuvable.");
return id;
}finally{await c.DisposeAsync();}}
/// <summary>
/// Stores a trimmed result of 1 to 4000 characters and marks the order 'Résultat disponible'.
/// </summary>
public async Task RecordLabResultAsync(Guid orderId,string result,CancellationToken cancellationToken=default)
{
if(orderId==Guid.Empty)throw new ArgumentException("La demande d'analyse est obligatoire.");result=Required(result,4000,"result");SqliteConnection c=await OpenAsync(cancellationToken);try{await using var cmd=c.CreateCommand();
// The status='Demandée' filter allows only one result per order. A second call, or an unknown id,
// updates 0 rows and throws.
cmd.CommandText="UPDATE laboratory_orders SET result=$result,resulted_at_utc=$date,status='Résultat disponible' WHERE id=$id AND status='Demandée';";
cmd.Parameters.AddWithValue("$result",result);cmd.Parameters.AddWithValue("$date",DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$id",orderId.ToString("D"));
if(await cmd.ExecuteNonQueryAsync(cancellationToken)!=1)throw new InvalidOperationException("Demande introuvable ou résultat déjà enregistré.");
}finally{await c.DisposeAsync();}}
/// <summary>
/// Returns lab orders, newest request first. A null patientId is sent as DBNull, which makes
/// "$patient IS NULL" true so all orders are returned. Otherwise only that patient's orders are
/// returned.
/// </summary>
public async Task<IReadOnlyList<LaboratoryOrder>> GetLabOrdersAsync(Guid? patientId=null,CancellationToken cancellationToken=default)
{
SqliteConnection c=await OpenAsync(cancellationToken);
try{await using var cmd=c.CreateCommand();
cmd.CommandText="SELECT id,patient_id,consultation_id,test_name,requested_by,requested_at_utc,status,result,resulted_at_utc\r\nFROM laboratory_orders WHERE $patient IS NULL OR patient_id=$patient ORDER BY requested_at_utc DESC;";
cmd.Parameters.AddWithValue("$patient",patientId.HasValue?patientId.Value.ToString("D"):DBNull.Value);var rows=new List<LaboratoryOrder>();await using var r=await cmd.ExecuteReaderAsync(cancellationToken);
while(await r.ReadAsync(cancellationToken))rows.Add(new LaboratoryOrder(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.IsDBNull(2)?null:Guid.Parse(r.GetString(2)),r.GetString(3),r.GetString(4),DateTime.Parse(r.GetString(5),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),r.GetString(6),r.IsDBNull(7)?null:r.GetString(7),r.IsDBNull(8)?null:DateTime.Parse(r.GetString(8),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind)));return rows;
}finally{await c.DisposeAsync();}
}
/// <summary>
/// Awaits the factory's initialization on every call, then creates, opens and prepares a
/// connection. On success the caller owns the returned connection and must dispose it.
/// </summary>
private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken){await _factory.InitializeAsync(cancellationToken);SqliteConnection c=_factory.CreateConnection();try{await c.OpenAsync(cancellationToken);await using var schema=c.CreateCommand();schema.CommandText="CREATE TABLE IF NOT EXISTS hospital_beds(\r\n  id TEXT PRIMARY KEY, ward TEXT NOT NULL, room_number TEXT NOT NULL, bed_number TEXT NOT NULL,\r\n  is_active INTEGER NOT NULL DEFAULT 1 CHECK(is_active IN (0,1)),\r\n  UNIQUE(ward,room_number,bed_number));\r\nCREATE TABLE IF NOT EXISTS hospital_admissions(\r\n  id TEXT PRIMARY KEY, patient_id TEXT NOT NULL REFERENCES domain_patients(id),\r\n  bed_id TEXT NOT NULL REFERENCES hospital_beds(id), admitted_at_utc TEXT NOT NULL,\r\n  service TEXT NOT NULL, reason TEXT NOT NULL DEFAULT '', discharged_at_utc TEXT NULL);\r\nCREATE INDEX IF NOT EXISTS ix_admissions_patient ON hospital_admissions(patient_id,admitted_at_utc);\r\nCREATE INDEX IF NOT EXISTS ix_admissions_bed_active ON hospital_admissions(bed_id,discharged_at_utc);\r\nCREATE TABLE IF NOT EXISTS laboratory_orders(\r\n  id TEXT PRIMARY KEY, patient_id TEXT NOT NULL REFERENCES domain_patients(id),\r\n  consultation_id TEXT NULL, test_name TEXT NOT NULL, requested_by TEXT NOT NULL,\r\n  requested_at_utc TEXT NOT NULL, status TEXT NOT NULL CHECK(status IN ('Demandée','Résultat disponible')),\r\n  result TEXT NULL, resulted_at_utc TEXT NULL);\r\nCREATE INDEX IF NOT EXISTS ix_lab_patient_date ON laboratory_orders(patient_id,requested_at_utc);";
// Every connection first runs the idempotent CREATE TABLE/INDEX IF NOT EXISTS script, so tables
// exist before any query. Changing a column here does not alter an existing table; only new
// databases pick it up. Errors from the factory initialization or the script propagate; a
// connection already created is disposed first, as the callers' finally blocks are not yet in scope.
await schema.ExecuteNonQueryAsync(cancellationToken);}catch{await c.DisposeAsync();throw;}return c;}
/// <summary>
/// Null becomes an empty string, then the value is trimmed. For example, "  ICU  " becomes "ICU".
/// An empty value, or one longer than max UTF-16 characters, throws ArgumentException naming
/// paramName.
/// </summary>
private static string Required(string? value,int max,string paramName){value=value?.Trim()??"";if(value.Length==0||value.Length>max)throw new ArgumentException($"Champ obligatoire, limité à {max} caractères.",paramName);return value;}
/// <summary>
/// Trims the value like Required, but allows an empty result. Only the maximum length is enforced.
/// </summary>
private static string Optional(string? value,int max,string paramName){value=value?.Trim()??"";if(value.Length>max)throw new ArgumentException($"Champ limité à {max} caractères.",paramName);return value;}}
