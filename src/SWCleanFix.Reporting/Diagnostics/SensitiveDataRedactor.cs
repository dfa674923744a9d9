/*
 * Scrubs diagnostic text by replacing the current user's profile path and name, then keyword-value
 * secrets, email addresses, domain SIDs and UNC paths with placeholders. Each step works on the
 * previous step's output, so their order matters.
 */
using System.Text.RegularExpressions;

namespace SWCleanFix.Reporting.Diagnostics;

public sealed partial class SensitiveDataRedactor
{
    private readonly string _userName = Environment.UserName;
    private readonly string _userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public string Redact(string? value)
    {
        // Null comes back as an empty string; empty input is returned unchanged.
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        var redacted = value;
        // The profile path is replaced before the user name, because replacing a name inside the
        // path first would stop the whole path from matching.
        if (!string.IsNullOrWhiteSpace(_userProfile))
            redacted = redacted.Replace(_userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);

        // Names shorter than three characters are left in place.
        if (!string.IsNullOrWhiteSpace(_userName) && _userName.Length >= 3)
        {
            redacted = Regex.Replace(redacted, Regex.Escape(_userName), "[REDACTED-USER]", RegexOptions.IgnoreCase);
        }

        // Only the keyword is kept, so "password=abc;x" becomes "password[REDACTED];x" and the
        // separator is dropped.
        redacted = SensitiveAssignmentRegex().Replace(redacted, match => $"{match.Groups[1].Value}[REDACTED]");
        redacted = EmailRegex().Replace(redacted, "[REDACTED-EMAIL]");
        redacted = SidRegex().Replace(redacted, "[REDACTED-SID]");
        redacted = UncPathRegex().Replace(redacted, "[REDACTED-UNC-PATH]");
        return redacted;
    }

    [GeneratedRegex(@"(?im)\b(serial(?:number)?|license(?:key)?|password|passwd|pwd|token|authorization|credential|pdm(?:user|login)?)\b(?:\s*[:=]\s*|\s+)([^\r\n;,]+)", RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveAssignmentRegex();

    [GeneratedRegex(@"(?<![\w.%-])[\w.%+-]+@[\w.-]+\.[A-Za-z]{2,}(?![\w.-])", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"S-1-5-21-(?:\d+-){3}\d+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SidRegex();

    /// <summary>
    /// Matches from a double backslash up to the first space, tab or line break.
    /// </summary>
    [GeneratedRegex(@"\\\\[^\\\s]+\\[^\r\n\t ]+", RegexOptions.CultureInvariant)]
    private static partial Regex UncPathRegex();
}
