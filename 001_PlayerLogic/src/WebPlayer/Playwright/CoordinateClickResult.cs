/*
 * Holds a coordinate click's verdict, point, hit element and candidate count.
 */
namespace PlayerLogic.WebPlayer.Playwright
{
    public sealed record CoordinateClickResult(
        ElementSearchVerdict Verdict,
        int X,
        int Y,
        string HitElementDescription,
        int CandidateCount);
}
