/*
 * Exercises the sign-in service, the user repository and the password hasher against a throwaway
 * SQLite database, and checks the module table per role. xUnit builds a new instance per test, so
 * each test gets a fresh TempDatabase, and Dispose removes it afterwards. Most tests read
 * security_audit_log back through AuditAsync to pin down exactly which events each service call
 * writes and in what order.
 */
using TalnoTix.src.Application.Services;
using TalnoTix.src.Infrastructure.Repositories;
using TalnoTix.src.Infrastructure.Security;

namespace TalnoTix.Tests;

public sealed class AuthenticationTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so _db.Factory is ready when the
    /// repository and service are built from it.
    /// </summary>
    private readonly TempDatabase _db = new();
    private readonly SqliteHospitalUserRepository _users;
    private readonly AuthenticationService _service;

    public AuthenticationTests()
    {
        _users = new SqliteHospitalUserRepository(_db.Factory);
        // The service and the test share one repository instance, so a row written through _users
        // is what the service reads on the next sign-in.
        _service = new AuthenticationService(_db.Factory, _users, new PasswordHasher());
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Joins actor and action with one space and orders by id, so the list is the audit trail in
    /// insertion order, e.g. "chef LOGIN_FAILED".
    /// </summary>
    private async Task<List<string>> AuditAsync()
    {
        await using var connection = _db.Factory.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT actor || ' ' || action FROM security_audit_log ORDER BY id;";
        var rows = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) rows.Add(reader.GetString(0));
        return rows;
    }

    [Fact]
    public async Task First_administrator_is_created_once_and_audited()
    {
        Assert.Equal(0, await _service.CountUsersAsync());
        // " chef " is stored trimmed, and the lookup as "CHEF" still finds it, so stored names
        // keep their form while lookups ignore case.
        var admin = await _service.CreateInitialAdministratorAsync(" chef ", "Motdepasse-123");

        Assert.Equal("Admin", admin.Role);
        Assert.Equal("chef", (await _users.GetByUsernameAsync("CHEF"))!.Username);
        // Once any user exists a second initial administrator is refused, and the count and audit
        // checks show the refused call left neither a user nor an audit row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CreateInitialAdministratorAsync("autre", "Motdepasse-456"));
        Assert.Equal(1, await _service.CountUsersAsync());
        Assert.Equal(["chef INITIAL_ADMIN_CREATED"], await AuditAsync());
    }

    [Fact]
    public async Task Sign_in_matches_the_username_without_case_and_audits_both_outcomes()
    {
        await _service.CreateInitialAdministratorAsync("chef", "Motdepasse-123");

        Assert.Null(await _service.AuthenticateAsync("chef", "mauvais-mot-de-passe"));
        Assert.NotNull(await _service.AuthenticateAsync("CHEF", "Motdepasse-123"));
        // An unknown username still yields a LOGIN_FAILED row under the name typed, so failures
        // are audited whether or not the account exists.
        Assert.Null(await _service.AuthenticateAsync("inconnu", "Motdepasse-123"));
        Assert.Equal(["chef INITIAL_ADMIN_CREATED", "chef LOGIN_FAILED", "chef LOGIN_SUCCESS", "inconnu LOGIN_FAILED"], await AuditAsync());
    }

    [Fact]
    public async Task A_deactivated_account_written_back_by_id_can_no_longer_sign_in()
    {
        var admin = await _service.CreateInitialAdministratorAsync("chef", "Motdepasse-123");
        // The rename plus deactivation is written back and the single stored row carries the new
        // name, so the update matches the row by id rather than by username.
        admin.Username = "direction";
        admin.IsActive = false;
        await _users.UpdateLastKnownStateAsync(admin);

        Assert.Null(await _service.AuthenticateAsync("direction", "Motdepasse-123"));
        var stored = Assert.Single(await _users.GetAllAsync());
        Assert.Equal(("direction", false), (stored.Username, stored.IsActive));
    }

    [Fact]
    public async Task Created_accounts_take_the_canonical_role_and_refuse_admin_short_passwords_and_duplicates()
    {
        // createdBy becomes the actor of the USER_CREATED row, and " nurse " is trimmed and stored
        // as the canonical "Nurse".
        var nurse = await _service.CreateUserAsync("infirmiere", "Motdepasse-123", " nurse ", createdBy: "chef");

        Assert.Equal("Nurse", nurse.Role);
        Assert.True(new PasswordHasher().VerifyPassword("Motdepasse-123", (await _users.GetByUsernameAsync("infirmiere"))!.PasswordHash));
        // Admin cannot be granted here, "trop-court" (10 characters) is too short, and
        // "INFIRMIERE" clashes with "infirmiere" regardless of case; none of the three adds an
        // audit row.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.CreateUserAsync("root", "Motdepasse-123", "Admin"));
        await Assert.ThrowsAsync<ArgumentException>(() => _service.CreateUserAsync("court", "trop-court", "Doctor"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CreateUserAsync("INFIRMIERE", "Motdepasse-123", "Doctor"));
        Assert.Equal(["chef USER_CREATED"], await AuditAsync());
    }

    [Fact]
    public void Password_hasher_refuses_a_wrong_password_and_malformed_hashes()
    {
        var hasher = new PasswordHasher();
        var hash = hasher.HashPassword("Motdepasse-123");

        // Two hashes of the same password differ, yet both verify, so each hash carries its own
        // salt.
        Assert.NotEqual(hash, hasher.HashPassword("Motdepasse-123"));
        Assert.True(hasher.VerifyPassword("Motdepasse-123", hash));
        Assert.False(hasher.VerifyPassword("Motdepasse-124", hash));
        // Covers an empty string, text with no separators, a non-numeric second field and a
        // non-Base64 third field; each must give false rather than throw.
        Assert.All(["", "not-a-hash", "PBKDF2-SHA256$abc$AAAA$AAAA", "PBKDF2-SHA256$1000$***$AAAA"],
            malformed => Assert.False(hasher.VerifyPassword("Motdepasse-123", malformed)));
    }

    [Fact]
    public void Module_access_follows_the_role_table_and_denies_unknown_roles()
    {
        // Role and module names are compared after trimming and without case.
        Assert.True(ModuleAuthorization.CanAccess(" receptionist ", "rendez-vous"));
        Assert.False(ModuleAuthorization.CanAccess("Receptionist", "Consultations"));
        // A role absent from the table gets no modules at all rather than a default set.
        Assert.False(ModuleAuthorization.CanAccess("Chirurgien", "Patients"));
        Assert.Empty(ModuleAuthorization.GetAllowedModules("Chirurgien"));
        // Order() makes the check independent of the order in which modules come back.
        Assert.Equal(["Pharmacie / Stocks", "Tableau de bord"], ModuleAuthorization.GetAllowedModules("Pharmacist").Order());
    }
}
