namespace PlayerLogic.WebPlayer;

/// <summary>
/// Like XpathFirstTagRemover, but allows at most 30% of the segments, capped at 15, and counts a
/// leading empty segment as a step.
/// </summary>
public class XpathFixer
{
    private string[] xPathArray;
    private int countOfFixes = 0;
    private readonly int minXpathLength = 5;
    private readonly int maxXpathFixes = 15;
    private readonly double xPathFixPercentage = 30;

    public XpathFixer(string currXpath)
    {
        if (!string.IsNullOrEmpty(currXpath))
        {
            xPathArray = currXpath.Split('/');
            // For 20 segments the cap is (int)(30 * 20 / 100) = 6 fixes.
            var maxXpathFixesPercentage = (int)(xPathFixPercentage * xPathArray.Length / 100);
            maxXpathFixes = Math.Min(maxXpathFixes, maxXpathFixesPercentage);
            
        }
    }

    public bool IsXpathCanBeFixed()
    {
        // Throws NullReferenceException when the constructor got a null or empty XPath.
        return xPathArray.Length - countOfFixes > minXpathLength && countOfFixes < maxXpathFixes;
    }
    
    public string GetNextFixedXpath()
    {
        countOfFixes++;
        // remove the first tag from the xpath on each run, after removing the first tag the index of the second tag is becoming countOfFixes
        var xpath = string.Join("/", xPathArray, countOfFixes, xPathArray.Length - countOfFixes);
        return "//" + xpath;
    }
}
