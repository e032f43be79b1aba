/*
 * Resolves scanned text to a member by cleaning it, rejecting anything outside the allowed
 * characters, and then trying lookups in a fixed order. Find tries the interface roster first and
 * then the main tables with every '*' removed. Only for codes of at least seven characters does it
 * fall back to matching the last five characters as a card suffix. The first non-null member wins,
 * and a code that fails validation never reaches the repository.
 */
using System.Text.RegularExpressions;
using BridaRia.Core.Data;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Rules;

/// <summary>
/// Turns the raw text a barcode reader produces into a member. Reader hardware appends separators
/// and pads characters; those must be stripped before the code is used or compared.
/// </summary>
public sealed class BarcodeLookup
{
    /// <summary>
    /// Seven or more characters mark a code as a card number, and the suffix fallback uses the last
    /// five of them.
    /// </summary>
    private const int RfidMinimumLength = 7;
    private const int RfidSuffixLength = 5;

    /// <summary>
    /// Only letters, digits, '*' and '-' are accepted, so quotes, backslashes and wildcards never
    /// reach a lookup.
    /// </summary>
    private static readonly Regex AllowedCode = new("^[A-Za-z0-9*\\-]+$", RegexOptions.Compiled);

    private readonly IAccessRepository _repo;
    private readonly int _branchId;

    public BarcodeLookup(IAccessRepository repo, int branchId)
    {
        _repo = repo;
        _branchId = branchId;
    }

    /// <summary>
    /// Removes underscores and inverted question and exclamation marks anywhere in the text, then
    /// trims the outer whitespace.
    /// </summary>
    public static string Clean(string raw) =>
        raw.Replace("_", "", StringComparison.Ordinal)
            .Replace("¿", "", StringComparison.Ordinal)
            .Replace("¡", "", StringComparison.Ordinal)
            .Trim();

    public static bool IsValid(string cleaned) => cleaned.Length > 0 && AllowedCode.IsMatch(cleaned);

    public Member? Find(string raw)
    {
        var code = Clean(raw);

        if (!IsValid(code))
        {
            return null;
        }

        var withoutStar = code.Replace("*", "");
        // The roster lookup keeps the '*' because it reads a leading '*' as a user id.
        var found = FindInInterfaceZk(code) ?? FindInMainTables(withoutStar);
        // Only a code as long as a card number falls back to the card's last digits.
        if (found is not null || withoutStar.Length < RfidMinimumLength)
        {
            return found;
        }

        // Example: if nothing matches 0012345678, the last lookup uses 45678.
        return _repo.FindInterfaceZkByRfidSuffix(withoutStar[^RfidSuffixLength..]);
    }

    /// <summary>
    /// A code with an '*' prefix is a user id. Any other code is looked up in the interface roster,
    /// flagged when it begins with '0' or is a positive number.
    /// </summary>
    private Member? FindInInterfaceZk(string code)
    {
        if (code.StartsWith('*'))
        {
            return long.TryParse(code[1..], out var userId)
                ? _repo.FindUserById(userId)
                : null;
        }

        // For example, 0123 and 42 are flagged, while ABC and -5 are not.
        var leading = code.StartsWith('0') || (long.TryParse(code, out var numeric) && numeric > 0);
        return _repo.FindInterfaceZk(code, leading);
    }

    private Member? FindInMainTables(string code)
    {
        // USU in any letter case followed by digits is a user id; USU followed by anything else
        // yields null and never reaches a barcode lookup.
        if (code.StartsWith("USU", StringComparison.OrdinalIgnoreCase))
        {
            return long.TryParse(code[3..], out var userId)
                ? _repo.FindUserById(userId)
                : null;
        }

        if (code.Length >= RfidMinimumLength)
        {
            return _repo.FindByRfid(code);
        }

        // Short positive numbers are member ids at this branch; anything else, such as 0 or A12,
        // is looked up as a barcode.
        return long.TryParse(code, out var socioId) && socioId > 0
            ? _repo.FindSocioById(socioId, _branchId)
            : _repo.FindSocioByBarcode(code);
    }
}
