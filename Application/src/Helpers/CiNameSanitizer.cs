namespace Application.Helpers;

public static class CiNameSanitizer
{
    // Native IBM Aspera client disconnects when folder paths contain values from Windows reserved file name
    // characters. The local sync folder gap is not wired into Aspera runtime code yet, so scope this rule to CI
    // names that become Aspera-backed folders.
    // Used IBM Aspera documentation: https://www.ibm.com/docs/en/ahts/4.4.x?topic=transfers-file-name-limitations-windows
    private static readonly char[] UnsupportedAsperaFolderNameChars = ['|', '\\', '\r', '\n'];

    // CI rejects sharing these characters in folder names, even though they become safe local/Aspera folder names.
    private static readonly char[] UnsupportedCiFolderNameChars = ['<', '>'];

    // Common local/cloud sync UIs infer text direction for paths. Bidirectional embeddings, overrides,
    // isolates, and Arabic Letter Mark can turn a readable name into visually confusing path text.
    private static readonly char[] BidirectionalChars =
    [
        '\u200E', // Left-to-right mark
        '\u200F', // Right-to-left mark
        '\u061C', // Arabic letter mark
        '\u202A', // Left-to-right embedding
        '\u202D', // Left-to-right override
        '\u202B', // Right-to-left embedding
        '\u202E', // Right-to-left override
        '\u202C', // Pop directional formatting
        '\u2066', // Left-to-right isolate
        '\u2067', // Right-to-left isolate
        '\u2068', // First strong isolate
        '\u2069', // Pop directional isolate
    ];

    /// <summary>
    /// Order matters: Aspera characters become underscores first, then CI and bidi characters are
    /// dropped, then trailing spaces are trimmed.
    /// </summary>
    public static string SanitizeFolderName(string folderName)
    {
        // Replacing rather than removing keeps the name length, so "a|b" becomes "a_b".
        var sanitized = UnsupportedAsperaFolderNameChars.Aggregate(
            folderName,
            (current, character) => current.Replace(character, '_'));

        // Removed outright, so "<x>" becomes "x"; a name made only of these becomes empty.
        sanitized = UnsupportedCiFolderNameChars.Aggregate(
            sanitized,
            (current, character) => current.Replace(character.ToString(), string.Empty));

        sanitized = BidirectionalChars.Aggregate(
            sanitized,
            (current, character) => current.Replace(character.ToString(), string.Empty));

        // Only trailing spaces are trimmed, and only after removals, so "a <" ends as "a".
        return sanitized.TrimEnd(' ');
    }
}
