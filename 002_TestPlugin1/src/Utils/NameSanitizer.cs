/*
 * Turns arbitrary names into strings usable as names or file names, swapping forbidden characters
 * for underscores and falling back to a default when the input is empty.
 */
using System.IO;
using System.Linq;

namespace ExportSolidPlugin.Utils;

public static class NameSanitizer
{
    private static readonly char[] Invalid = new char[10] { '\\', '/', ';', ':', '*', '?', '"', '<', '>', '|' };

    public static string Clean(string name, string fallback = "Item")
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }
        // For example, " a/b? " becomes "a_b_" after replacement and trimming.
        string cleaned = new string(name.Select((char ch) => Invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }

    public static string CleanFileName(string name, string fallback = "Item")
    {
        string cleaned = Clean(name, fallback);
        foreach (char ch in Path.GetInvalidFileNameChars())
        {
            cleaned = cleaned.Replace(ch, '_');
        }
        return cleaned;
    }
}
