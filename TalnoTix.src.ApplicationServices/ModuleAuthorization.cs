/*
 * Grants or denies access to named UI modules by role, using one fixed in-memory table. Both the
 * role and the module are trimmed, and both are compared without regard to case. A blank or
 * unknown role gets no modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoTix.src.Application.Services;

public static class ModuleAuthorization
{
    /// <summary>
    /// Both the outer and inner comparers are OrdinalIgnoreCase, so "admin" matches Admin and
    /// "patients" matches "Patients".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HashSet<string>> Permissions = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["Admin"] = new(StringComparer.OrdinalIgnoreCase) { "Tableau de bord", "Patients", "Consultations", "Rendez-vous", "Pharmacie / Stocks", "Facturation", "Utilisateurs", "Audit", "Sauvegarde" },
        ["Doctor"] = new(StringComparer.OrdinalIgnoreCase) { "Tableau de bord", "Patients", "Consultations", "Rendez-vous" },
        ["Nurse"] = new(StringComparer.OrdinalIgnoreCase) { "Tableau de bord", "Patients", "Consultations", "Rendez-vous" },
        ["Receptionist"] = new(StringComparer.OrdinalIgnoreCase) { "Tableau de bord", "Patients", "Rendez-vous" },
        ["Pharmacist"] = new(StringComparer.OrdinalIgnoreCase) { "Tableau de bord", "Pharmacie / Stocks" },
        ["Billing"] = new(StringComparer.OrdinalIgnoreCase) { "Tableau de bord", "Facturation" }
    };

    public static bool CanAccess(string? role, string module)
    {
        if (string.IsNullOrWhiteSpace(role) || string.IsNullOrWhiteSpace(module)) return false;
        // For example, CanAccess(" doctor ", "Facturation") finds the Doctor set, which lacks that
        // module, and so returns false.
        return Permissions.TryGetValue(role.Trim(), out var modules) && modules.Contains(module.Trim());
    }

    public static IReadOnlyCollection<string> GetAllowedModules(string? role)
    {
        if (string.IsNullOrWhiteSpace(role) || !Permissions.TryGetValue(role.Trim(), out var modules)) return Array.Empty<string>();
        // ToArray returns a copy, so callers cannot change the shared permission set.
        return modules.ToArray();
    }
}
