/*
 * Splits a name on each invalid file-name character, rejoins the pieces with underscores and
 * trims, so "a/b" becomes "a_b"; a folder name of "." or ".." becomes "_" or "__".
 */
namespace Application.Downloads.Services;

public static class FileSanitizer
{
    public static string SanitizeFolderName(string folderName)
    {
        var name = string.Join("_",
            folderName.Split(Path.GetInvalidFileNameChars()))
            .Trim();

        return name is "." or ".." ? name.Replace('.', '_') : name;
    }

    public static string SanitizeFileName(string fileName)
    {
        return string.Join("_",
            fileName.Split(Path.GetInvalidFileNameChars()))
            .Trim();
    }
}
