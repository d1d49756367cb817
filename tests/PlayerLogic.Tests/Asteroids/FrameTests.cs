using Xunit;

namespace PlayerLogic.Tests.Asteroids;

/// <summary>Decoding of the vector frames and the rules the bot's picture of the game rests on.</summary>
public class FrameTests
{
    private static ushort[] Position(int x, int y, int scale) => [(ushort)(0xA000 | y), (ushort)((scale << 12) | x)];
    private static ushort[] Vector(int opcode, int dx, int dy, int brightness) =>
        [(ushort)((opcode << 12) | (dy < 0 ? 0x400 : 0) | Math.Abs(dy)), (ushort)((brightness << 12) | (dx < 0 ? 0x400 : 0) | Math.Abs(dx))];

    private static byte[] Frame(params ushort[][] parts)
    {
        var words = new List<ushort> { 0xE001 };
        foreach (var part in parts)
            words.AddRange(part);
        words.Add(0xB000);
        var frame = new byte[1026];
        for (int i = 0; i < words.Count; i++)
        {
            frame[2 * i] = (byte)words[i];
            frame[2 * i + 1] = (byte)(words[i] >> 8);
        }
        return frame;
    }

    [Fact]
    public void FrameGivesRocksSaucerShipAndShots()
    {
        var game = new GameStatus();
        new PlayerWorker(null).InterpretFrame(Frame(
            Position(100, 200, 15), [0xC8FF],
            Position(300, 400, 14), [0xC929],
            Position(500, 600, 0), Vector(6, 30, 40, 12), Vector(6, -30, -40, 12),
            Position(510, 610, 0), Vector(7, 0, 0, 15)), game, 1);
        Assert.Equal(1, game.numAsteroids);
        Assert.Equal((100, 200, 2, 15), (game.asteroids[0].X, game.asteroids[0].Y, game.asteroids[0].Type, game.asteroids[0].Size));
        Assert.True(game.hasSaucer);
        Assert.Equal(8, game.saucer.Radius);
        Assert.True(game.hasShip);
        Assert.Equal((500, 600, 0.6, 0.8), (game.shipX, game.shipY, Math.Round(game.shipRX, 3), Math.Round(game.shipRY, 3)));
        Assert.Equal(1, game.numBullets);
    }

    [Fact]
    public void FrameWithoutTheJumpWordIsIgnored()
    {
        var game = new GameStatus();
        var frame = Frame(Position(100, 200, 0), [0xC8F3]);
        frame[1] = 0xD0;
        new PlayerWorker(null).InterpretFrame(frame, game, 1);
        Assert.Equal(0, game.numAsteroids);
    }

    [Fact]
    public void RockIsMatchedToTheLastFrameAcrossTheScreenEdge()
    {
        var game = new GameStatus();
        var worker = new PlayerWorker(null);
        worker.InterpretFrame(Frame(Position(1022, 200, 0), [0xC8F3], Position(500, 500, 0), [0xC8FF]), game, 1);
        worker.InterpretFrame(Frame(Position(1, 198, 0), [0xC8F3], Position(506, 500, 0), [0xC8FF]), game, 2);
        // Three to the right over two frames counts as one a frame, as integers.
        Assert.Equal((true, 1.0, -1.0), (game.asteroids[0].HasDirection, game.asteroids[0].DX, game.asteroids[0].DY));
        Assert.Equal(3.0, game.asteroids[1].DX);
        worker.InterpretFrame(Frame(Position(4, 197, 0), [0xC8F3]), game, 1);
        Assert.Equal(0.9 * 1 + 0.1 * 3, game.asteroids[0].DX, 5);
    }

    [Fact]
    public void ANewShotIsNotTakenForAFarSaucerShot()
    {
        var game = new GameStatus();
        var worker = new PlayerWorker(null);
        var saucerAndShip = new[] { Position(300, 400, 14), [0xC929], Position(500, 600, 0), Vector(6, 30, 40, 12), Vector(6, -30, -40, 12) };
        worker.InterpretFrame(Frame([.. saucerAndShip, Position(305, 400, 0), Vector(7, 0, 0, 15)]), game, 1);
        worker.InterpretFrame(Frame([.. saucerAndShip, Position(311, 400, 0), Vector(7, 0, 0, 15), Position(520, 620, 0), Vector(7, 0, 0, 15)]), game, 1);
        Assert.Equal((true, 1, false, 0), (game.bullets[0].FromSaucer, game.bullets[0].LifeCounter, game.bullets[1].FromSaucer, game.bullets[1].LifeCounter));
    }

    [Fact]
    public void APredictionAgesTheShotsItMovesOn()
    {
        var real = new GameStatus { numAsteroids = 1, numBullets = 1 };
        (real.asteroids[0].X, real.asteroids[0].Size) = (200, 15);
        (real.bullets[0].HasDirection, real.bullets[0].DX, real.bullets[0].LifeCounter) = (true, 8, 60);
        var predicted = new GameStatus();
        predicted.PredictStatus(real, 2);
        // Eight frames are left to the shot, at 8 a frame from 16: it ends short of the rock at 200.
        Assert.False(predicted.asteroids[0].IsHit);
    }

    [Fact]
    public void CoordinatesWrapOntoThePlayfield()
    {
        Assert.Equal((-424, -368, 511, 383), (Utility.normalizeX(600), Utility.normalizeY(400), Utility.normalizeX(-513), Utility.normalizeY(-385)));
    }

    [Fact]
    public void HitTimeMeetsARockComingStraightAtTheShip()
    {
        // A shot at 8 a frame and a rock 80 away closing at 2 a frame meet after 8 frames.
        Assert.Equal(8, Utility.CalcOptimalHitTime(new GameStatus { shipAX = 1 }, 80, 0, -2, 0), 6);
    }

    [Fact]
    public void AngleIntervalFollowsTurnsAndNarrowsToTheShipImage()
    {
        var interval = new Utility.Interval(253, 3);
        Assert.Equal(0, interval.Value);
        interval.Shift(6);
        Assert.Equal(6, interval.Value);
        double angle = -4 * Math.PI / 128;
        interval.Intersect(Utility.AngleIntervalFromShipRotation(Math.Cos(angle), Math.Sin(angle)));
        Assert.Equal(5, interval.Value);
        interval.Shift(-3);
        interval.Intersect(Utility.AngleIntervalFromShipRotation(1, 0));
        Assert.Equal(2, interval.Value);
        interval.Intersect(new Utility.Interval(100, 110));
        Assert.Equal(105, interval.Value);
    }
}
