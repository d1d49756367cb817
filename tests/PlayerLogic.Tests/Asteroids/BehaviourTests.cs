/*
 * Checks the Asteroids bot behaviours: BehaviourManager lists and builds them by name, and Alpha's
 * AnalyzeFrame turns one game state into a key byte. The Game helper builds each state the Alpha
 * tests feed in. The jump test captures console output to check the reasons the Program prints.
 */
using PlayAsteroids;
using Xunit;

namespace PlayerLogic.Tests.Asteroids;

public class BehaviourTests
{
    [Fact]
    public void BehaviourManagerFindsTheBehavioursBesideTheProgram()
    {
        var manager = new BehaviourManager();
        Assert.Contains("Alpha", manager.BehaviourNames);
        Assert.Contains("Checker", manager.BehaviourNames);
        Assert.IsType<Alpha>(manager.CreateBehaviour("Alpha"));
        // An unknown name gives null rather than throwing.
        Assert.Null(manager.CreateBehaviour("Beta"));
    }

    /// <summary>Ship at the centre heading right (angle 0), one resting asteroid at the offset given.</summary>
    private static GameStatus Game(int asteroidX, int asteroidY, int size = 14)
    {
        var game = new GameStatus { hasShip = true, shipX = 512, shipY = 512, shipAX = 1, shipEX = 1 };
        // Only slot 0 of asteroids is filled, and numAsteroids = 1 makes it the single live rock.
        game.asteroids[0].X = 512 + asteroidX;
        game.asteroids[0].Y = 512 + asteroidY;
        game.asteroids[0].Size = size;
        game.numAsteroids = 1;
        return game;
    }

    [Theory]
    [InlineData(0, 150, 16)]
    [InlineData(0, -150, 8)]
    public void AlphaTurnsTowardsItsTarget(int x, int y, byte key)
    {
        // A rock at y +150 gives key 16 and at y -150 key 8, so each byte is a different turn. The
        // whole byte is compared, so no fire or jump bit may be set with it.
        Assert.Equal(key, new Alpha().AnalyzeFrame(Game(x, y), 1, new Program()));
    }

    [Fact]
    public void AlphaFiresAtWhatIsAheadEveryOtherFrame()
    {
        var alpha = new Alpha();
        var game = Game(150, 0);
        // The same Alpha instance is reused, so its state carries across calls and alternates the
        // fire key 2 with 0.
        Assert.Equal(2, alpha.AnalyzeFrame(game, 1, new Program()));
        Assert.Equal(0, alpha.AnalyzeFrame(game, 1, new Program()));
        Assert.Equal(2, alpha.AnalyzeFrame(game, 1, new Program()));
    }

    [Fact]
    public void AlphaJumpsWhenARockIsCloseOrABulletIsCriticalAndTheProgramReportsIt()
    {
        var console = new StringWriter();
        var original = Console.Out;
        Console.SetOut(console);
        try
        {
            // Only bit 1 is checked. A size-0 rock 50 ahead triggers the jump, and the expected
            // output below shows this case prints MDR before the critical bullet case prints CBL.
            Assert.Equal(1, new Alpha().AnalyzeFrame(Game(50, 0, 0), 1, new Program()) & 1);
            var game = Game(300, 300);
            game.hasCriticalBullet = true;
            Assert.Equal(1, new Alpha().AnalyzeFrame(game, 1, new Program()) & 1);
            // A far rock without a critical bullet must leave the jump bit clear and print
            // nothing, which the exact two-line output check enforces.
            Assert.Equal(0, new Alpha().AnalyzeFrame(Game(300, 300), 1, new Program()) & 1);
        }
        finally
        {
            Console.SetOut(original);
        }
        Assert.Equal($"Hyperspace jump: MDR{Environment.NewLine}Hyperspace jump: CBL{Environment.NewLine}", console.ToString());
    }
}
