/*
 * Produces shorter relative XPaths by dropping leading segments: the constructor splits on '/',
 * ignoring a leading empty segment, and caps removals at 20 or 60 percent of the segments,
 * whichever is smaller. IsXpathFirstTagCanBeRemoved reports whether another removal stays in
 * bounds, and each GetXpathWithRemovedFirstTag call advances countOfFixes.
 */
namespace PlayerLogic.WebPlayer;

public class XpathFirstTagRemover
{
    private readonly string[] xPathArray;
    private int countOfFixes = 0;
    private string[] fullXpathArray;
    private readonly int minXpathLength = 5;
    private readonly int maxXpathFixes = 20;
    private readonly double xPathFixPercentage = 60;

    public XpathFirstTagRemover(string currXpath)
    {
        if (!string.IsNullOrEmpty(currXpath))
        {
            xPathArray = currXpath.Split('/');
            fullXpathArray = xPathArray;
            if (string.IsNullOrEmpty(xPathArray[0]))
            {
                xPathArray = xPathArray.Skip(1).ToArray();
            }
            
            // For "/html/body/div/ul/li/a/span" there are 7 segments and a cap of 4, but the
            // five-segment minimum stops removal at "//div/ul/li/a/span".
            var maxXpathFixesPercentage = (int)(xPathFixPercentage * xPathArray.Length / 100);
            maxXpathFixes = Math.Min(maxXpathFixes, maxXpathFixesPercentage);
        }
    }

    public bool IsXpathFirstTagCanBeRemoved()
    {
        return xPathArray.Length - countOfFixes > minXpathLength && countOfFixes < maxXpathFixes;
    }
    
    public string GetXpathWithRemovedFirstTag()
    {
        countOfFixes++;
        
        var xpath = string.Join("/", xPathArray, countOfFixes, xPathArray.Length - countOfFixes);
        return "//" + xpath;
    }
    
    public bool IsLongPartialXpath()
    {
        var isFromMiddle = xPathArray.Length > fullXpathArray.Length/2;
        var isLong = xPathArray.Length >= 10;
        return isFromMiddle && isLong;
    }
}
