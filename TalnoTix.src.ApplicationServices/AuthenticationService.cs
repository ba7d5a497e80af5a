/*
 * Creates and authenticates hospital user accounts. Every public method initializes the SQLite
 * connection factory before using the user repository, and each account-changing or login call
 * then writes an audit entry through that same factory. Passwords are stored only as hashes from
 * the shared hasher. The initial-administrator path assigns the "Admin" role, while standard
 * creation accepts only a fixed list of roles that excludes Admin. Authentication returns null
 * instead of throwing for blank input or rejected credentials.
 */
using TalnoTix.src.Domain.Entities;
using TalnoTix.src.Domain.Interfaces;
using TalnoTix.src.Infrastructure.Persistence;
using TalnoTix.src.Infrastructure.Security;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalnoTix.src.Application.Services;

public sealed class AuthenticationService
{
    /// <summary>
    /// Used for both schema initialization and audit writes, separately from the repository.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly IHospitalUserRepository _users;
    private readonly PasswordHasher _passwordHasher;

    public AuthenticationService(SqliteConnectionFactory connectionFactory, IHospitalUserRepository users, PasswordHasher passwordHasher)
    {
        _connectionFactory = connectionFactory;
        _users = users;
        _passwordHasher = passwordHasher;
    }

    public async Task<int> CountUsersAsync(CancellationToken cancellationToken = default)
    {
        await _connectionFactory.InitializeAsync(cancellationToken);
        return await _users.CountAsync(cancellationToken);
    }

    public async Task<HospitalUser> CreateInitialAdministratorAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Le nom d'utilisateur est obligatoire.", nameof(username));
        // Whitespace-only passwords are rejected even when long, and Length counts UTF-16
        // characters. For example, "  " fails the first check, and an 11-character password fails
        // the second.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 12) throw new ArgumentException("Le mot de passe doit contenir au moins 12 caractères.", nameof(password));

        await _connectionFactory.InitializeAsync(cancellationToken);
        // The stored username is trimmed, but the raw password is hashed exactly as given.
        var user = new HospitalUser
        {
            Id = Guid.NewGuid(),
            Username = username.Trim(),
            PasswordHash = _passwordHasher.HashPassword(password),
            Role = "Admin",
            IsActive = true
        };

        await _users.CreateInitialAdministratorAsync(user, cancellationToken);
        // The audit entry is written only after the repository call returns. If that call throws,
        // nothing is audited.
        await _connectionFactory.WriteAuditAsync(user.Username, "INITIAL_ADMIN_CREATED", "First administrator account created.", cancellationToken);
        return user;
    }

    public async Task<HospitalUser?> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // Unlike creation, a space-only password is not rejected here and goes on to hash
        // verification. Blank input returns null without writing an audit entry.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return null;

        await _connectionFactory.InitializeAsync(cancellationToken);
        // The lookup receives the username untrimmed, while the failure audit below logs the
        // trimmed form.
        var user = await _users.GetByUsernameAsync(username, cancellationToken);

        // A missing user, an inactive account and a wrong password share one branch, so the audit
        // entry does not say which check failed.
        if (user is null || !user.IsActive || !_passwordHasher.VerifyPassword(password, user.PasswordHash))
        {
            await _connectionFactory.WriteAuditAsync(username.Trim(), "LOGIN_FAILED", "Credentials rejected or account inactive.", cancellationToken);
            return null;
        }

        await _connectionFactory.WriteAuditAsync(user.Username, "LOGIN_SUCCESS", "User authenticated.", cancellationToken);
        return user;
    }

    public async Task<HospitalUser> CreateUserAsync(string username, string password, string role, CancellationToken cancellationToken = default, string? createdBy = null)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Le nom d'utilisateur est obligatoire.", nameof(username));
        if (string.IsNullOrWhiteSpace(password) || password.Length < 12) throw new ArgumentException("Le mot de passe doit contenir au moins 12 caractères.", nameof(password));
        if (string.IsNullOrWhiteSpace(role)) throw new ArgumentException("Le rôle est obligatoire.", nameof(role));

        var allowedRoles = new[] { "Doctor", "Nurse", "Receptionist", "Pharmacist", "Billing" };
        // Matching trims and ignores case, and the stored role takes its casing from the list: "
        // nurse " becomes "Nurse". "Admin" is absent, so it is rejected here.
        var normalizedRole = allowedRoles.FirstOrDefault(allowed => allowed.Equals(role.Trim(), StringComparison.OrdinalIgnoreCase));
        if (normalizedRole is null) throw new ArgumentException("Le rôle demandé n'est pas autorisé pour la création d'un compte standard.", nameof(role));

        await _connectionFactory.InitializeAsync(cancellationToken);
        var user = new HospitalUser
        {
            Id = Guid.NewGuid(),
            Username = username.Trim(),
            PasswordHash = _passwordHasher.HashPassword(password),
            Role = normalizedRole,
            IsActive = true
        };

        await _users.AddAsync(user, cancellationToken);
        // The actor logged is createdBy, falling back to "system" when it is null.
        await _connectionFactory.WriteAuditAsync(createdBy ?? "system", "USER_CREATED", $"Account {user.Username} created with role {user.Role}.", cancellationToken);
        return user;
    }
}
