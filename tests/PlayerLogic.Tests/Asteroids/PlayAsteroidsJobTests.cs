/*
 * Runs the built PlayAsteroids program as a child dotnet process in a fresh temp folder and checks
 * its console output and the log files it leaves. An AsteroidsServer.Server listens on port 1979
 * on a background thread during each run. Play reads standard output line by line and can kill the
 * process early once a predicate on the text so far holds. The xUnit collection keeps these tests
 * from running in parallel on the shared port.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace PlayerLogic.Tests.Asteroids;

/// <summary>The console program as a user starts it, against the server stand-in on port 1979.</summary>
[Collection("AsteroidsServer")]
public class PlayAsteroidsJobTests
{
    private static (string Output, string Directory) Play(string[] args, Func<string, bool> enough = null)
    {
        // Each run gets its own working directory, so the log files read afterwards come only from
        // that run.
        string directory = Directory.CreateTempSubdirectory("asteroids").FullName;
        using var server = new AsteroidsServer.Server(1979);
        // Server.Run goes on a background thread so it can't keep the test host alive.
        new Thread(server.Run) { IsBackground = true }.Start();
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PlayAsteroids.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        var output = new System.Text.StringBuilder();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
            output.AppendLine(line);
            // enough sees all the output so far, not only the newest line.
            if (enough != null && enough(output.ToString()))
            {
                process.Kill();
                break;
            }
        }
        // A process still running after 60 seconds fails the test.
        Assert.True(process.WaitForExit(60000));
        return (output.ToString(), directory);
    }

    [Fact]
    public void NoArgumentPrintsUsage()
    {
        var (output, directory) = Play([]);
        Assert.Contains("Usage: PlayAsteroids [options] [Server-ip]", output);
        // Printing usage must leave the working directory without any log file.
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public void AlphaPlaysUntilTheTimeLimitScoresAndLogsTheGame()
    {
        var (output, directory) = Play(["--behaviour", "Alpha", "--time", "1", "127.0.0.1"]);
        Assert.Contains("Game starting...", output);
        long score = long.Parse(Regex.Match(output, @"Game over, score: (\d+)").Groups[1].Value);
        Assert.True(score > 0);
        // With --time 1, the last line of asteroid_games.log ends with 3600 frames and the score
        // the console reported.
        Assert.EndsWith($"3600 frames - Score: {score}", File.ReadAllText(Path.Combine(directory, "asteroid_games.log")).Trim());
    }

    [Fact]
    public void LoopPlaysOnIntoTheNextGame()
    {
        // The predicate kills the process as soon as a second game starts, so exactly one game
        // over was printed.
        var (output, _) = Play(["--behaviour", "Alpha", "--time", "1", "--loop"], text => Regex.Matches(text, "Game starting").Count == 2);
        Assert.Single(Regex.Matches(output, "Game over"));
    }

    [Fact]
    public void CheckerTurnsTheShipAndLogsItsHeading()
    {
        var (output, directory) = Play(["--behaviour", "Checker", "--time", "1"]);
        Assert.Contains("Game over, score: 0", output);
        // The first log line is skipped; from every other line the heading between "/ " and "° /"
        // is taken, and it must start at 0.0 and take more than 20 distinct values.
        var headings = File.ReadLines(Path.Combine(directory, "astro_checker.log")).Skip(1)
            .Select(l => Regex.Match(l, @"/ ([\d.]+)° /").Groups[1].Value).ToList();
        Assert.Equal("0.0", headings[0]);
        Assert.True(headings.Distinct().Count() > 20);
    }
}
