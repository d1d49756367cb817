namespace TelraVan.Utils;

public static class CustomVersionComparer
{
    /// <summary>
    /// Compares dotted versions such as "25.12.11" part by part as numbers, so "25.6.104" is less
    /// than "25.12.00". Missing parts count as 0, and so does a missing version or a part that is
    /// not a number.
    /// </summary>
    public static VersionComparisonResult Compare(string version, string otherVersion)
    {
        int[] parts = Parse(version);
        int[] otherParts = Parse(otherVersion);
        for (int i = 0; i < Math.Max(parts.Length, otherParts.Length); i++)
        {
            int part = i < parts.Length ? parts[i] : 0;
            int otherPart = i < otherParts.Length ? otherParts[i] : 0;
            if (part != otherPart)
            {
                return part < otherPart ? VersionComparisonResult.Less : VersionComparisonResult.Greater;
            }
        }

        return VersionComparisonResult.Equal;
    }

    private static int[] Parse(string version)
    {
        return (version ?? string.Empty)
            .Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, out int number) ? number : 0)
            .ToArray();
    }
}
