// Stand-in for the Asteroids game server that PlayerLogic.PlayerWorker plays against. It is not the
// real game: a small game of its own, sent over UDP as the vector frames PlayerWorker decodes.
// Each 8-byte key message ("ctmame", key byte, ping byte) is answered with one 1026-byte frame:
// 512 little-endian vector words, a frame counter and the echoed ping byte. As on the real server,
// a frame shows the keys of the message before. No rendering.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AsteroidsServer;

public class Program
{
    public static void Main(string[] args)
    {
        using var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 1979);
        Console.WriteLine("Asteroids server stand-in on 127.0.0.1:{0}", server.Port);
        server.Run();
    }
}

public sealed class Server : IDisposable
{
    private readonly UdpClient socket;
    private readonly Game game = new Game();
    private byte previousKeys;
    private byte frameCounter;

    public int Port { get; }

    public Server(int port)
    {
        Port = port;
        socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>Serves until the socket is closed by Dispose.</summary>
    public void Run()
    {
        try
        {
            while (true)
            {
                IPEndPoint remote = null;
                byte[] message = socket.Receive(ref remote);
                string prefix = message.Length >= 6 ? Encoding.ASCII.GetString(message, 0, 6) : "";
                if (message.Length == 8 && prefix == "ctmame")
                {
                    game.Step(previousKeys);
                    previousKeys = message[6];
                    byte[] frame = new byte[1026];
                    ushort[] words = game.Draw();
                    for (int i = 0; i < 512; i++)
                    {
                        frame[2 * i] = (byte)words[i];
                        frame[2 * i + 1] = (byte)(words[i] >> 8);
                    }
                    frame[1024] = ++frameCounter;
                    frame[1025] = message[7];
                    socket.Send(frame, frame.Length, remote);
                }
                else if (message.Length == 38 && prefix == "ctname")
                    Console.WriteLine("Player: {0}", Encoding.ASCII.GetString(message, 6, 32).TrimEnd('\0'));
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    // The socket itself is closed, not the UdpClient: closing the UdpClient drops its socket, and a
    // Receive that has just begun then meets none; a closed socket throws what Run ends on.
    public void Dispose() => socket.Client.Close();
}

/// <summary>
/// The game: coordinates as on the vector screen, x 0..1023 and y 128..895, y pointing up. An angle
/// byte counts 256 steps a turn, clockwise.
/// </summary>
public class Game
{
    private const byte KEY_HYPERSPACE = 1, KEY_FIRE = 2, KEY_THRUST = 4, KEY_RIGHT = 8, KEY_LEFT = 16, KEY_START = 32;
    private const int LARGE = 0, MEDIUM = 15, SMALL = 14;

    private class Item
    {
        public double X, Y, DX, DY;
        public int Size, Shape, Life;
        public bool FromSaucer;
    }

    private enum Phase { Attract, PlayerText, Playing, GameOver }

    private readonly Random random = new Random();
    private readonly List<Item> asteroids = new List<Item>();
    private readonly List<Item> bullets = new List<Item>();
    private Phase phase = Phase.Attract;
    private int timer, lives, score, waveTimer, saucerTimer;
    private bool shipAlive, fireHeld, hyperspaceHeld;
    private double shipX, shipY, shipDX, shipDY;
    private byte shipAngle;
    private Item saucer;

    public void Step(byte keys)
    {
        switch (phase)
        {
            case Phase.Attract:
                if ((keys & KEY_START) != 0)
                {
                    score = 0;
                    lives = 3;
                    asteroids.Clear();
                    bullets.Clear();
                    saucer = null;
                    phase = Phase.PlayerText;
                    timer = 60;
                }
                break;
            case Phase.PlayerText:
                if (--timer == 0)
                {
                    phase = Phase.Playing;
                    NewShip();
                    NewWave();
                    saucerTimer = random.Next(400, 900);
                }
                break;
            case Phase.GameOver:
                MoveRocks();
                if (--timer == 0)
                    phase = Phase.Attract;
                break;
            case Phase.Playing:
                Play(keys);
                break;
        }
    }

    private void Play(byte keys)
    {
        if (shipAlive)
        {
            if ((keys & KEY_LEFT) != 0)
                shipAngle -= 3;
            else if ((keys & KEY_RIGHT) != 0)
                shipAngle += 3;
            Heading(shipAngle, out double hx, out double hy);
            if ((keys & KEY_THRUST) != 0)
            {
                shipDX += hx * 0.1;
                shipDY += hy * 0.1;
                double speed = Math.Sqrt(shipDX * shipDX + shipDY * shipDY);
                if (speed > 6)
                {
                    shipDX *= 6 / speed;
                    shipDY *= 6 / speed;
                }
            }
            shipDX *= 0.99;
            shipDY *= 0.99;
            shipX = WrapX(shipX + shipDX);
            shipY = WrapY(shipY + shipDY);
            if ((keys & KEY_FIRE) != 0 && !fireHeld && bullets.Count(b => !b.FromSaucer) < 4)
                bullets.Add(new Item { X = shipX + hx * 4, Y = shipY + hy * 4, DX = hx * 8 + shipDX, DY = hy * 8 + shipDY, Life = 70 });
            if ((keys & KEY_HYPERSPACE) != 0 && !hyperspaceHeld)
            {
                shipX = random.Next(0, 1024);
                shipY = random.Next(128, 896);
            }
        }
        else if (--timer <= 0 && !asteroids.Any(a => Near(a, 512, 512, Radius(a) + 60)))
            NewShip();
        fireHeld = (keys & KEY_FIRE) != 0;
        hyperspaceHeld = (keys & KEY_HYPERSPACE) != 0;

        MoveRocks();
        MoveSaucer();
        foreach (var bullet in bullets.ToList())
        {
            bullet.X = WrapX(bullet.X + bullet.DX);
            bullet.Y = WrapY(bullet.Y + bullet.DY);
            if (--bullet.Life <= 0)
                bullets.Remove(bullet);
            else if (shipAlive && bullet.FromSaucer && Near(bullet, shipX, shipY, 10))
            {
                bullets.Remove(bullet);
                LoseShip();
            }
            else if (!bullet.FromSaucer && HitRock(bullet))
                bullets.Remove(bullet);
            else if (!bullet.FromSaucer && saucer != null && Near(bullet, saucer.X, saucer.Y, saucer.Size == SMALL ? 8 : 16))
            {
                bullets.Remove(bullet);
                score += saucer.Size == SMALL ? 1000 : 200;
                saucer = null;
            }
        }
        if (shipAlive)
        {
            var rock = asteroids.FirstOrDefault(a => Near(a, shipX, shipY, Radius(a) + 10));
            if (rock != null)
            {
                Split(rock);
                LoseShip();
            }
            else if (saucer != null && Near(saucer, shipX, shipY, 20))
            {
                saucer = null;
                LoseShip();
            }
        }
        if (asteroids.Count == 0 && --waveTimer <= 0)
            NewWave();
    }

    private void MoveRocks()
    {
        foreach (var rock in asteroids)
        {
            rock.X = WrapX(rock.X + rock.DX);
            rock.Y = WrapY(rock.Y + rock.DY);
        }
    }

    private void MoveSaucer()
    {
        if (saucer == null)
        {
            if (--saucerTimer > 0)
                return;
            bool fromLeft = random.Next(2) == 0;
            saucer = new Item { X = fromLeft ? 0 : 1023, Y = random.Next(200, 820), DX = fromLeft ? 2 : -2, Size = random.Next(3) == 0 ? SMALL : MEDIUM, Life = 510 };
            saucerTimer = random.Next(400, 900);
        }
        if (saucer.Life % 60 == 0)
            saucer.DY = random.Next(-1, 2);
        saucer.X += saucer.DX;
        saucer.Y = WrapY(saucer.Y + saucer.DY);
        if (--saucer.Life <= 0)
        {
            saucer = null;
            return;
        }
        if (saucer.Life % 40 == 0 && bullets.Count(b => b.FromSaucer) < 2)
        {
            // The small saucer aims at the ship, the large one shoots anywhere.
            double angle = saucer.Size == SMALL && shipAlive ? Math.Atan2(shipY - saucer.Y, shipX - saucer.X) : random.NextDouble() * 2 * Math.PI;
            bullets.Add(new Item { X = saucer.X, Y = saucer.Y, DX = Math.Cos(angle) * 6, DY = Math.Sin(angle) * 6, Life = 70, FromSaucer = true });
        }
    }

    private bool HitRock(Item bullet)
    {
        var rock = asteroids.FirstOrDefault(a => Near(bullet, a.X, a.Y, Radius(a)));
        if (rock == null)
            return false;
        score += rock.Size == LARGE ? 20 : rock.Size == MEDIUM ? 50 : 100;
        Split(rock);
        return true;
    }

    private void Split(Item rock)
    {
        asteroids.Remove(rock);
        if (rock.Size == SMALL)
        {
            waveTimer = 60;
            return;
        }
        for (int i = 0; i < 2 && asteroids.Count < 30; i++)
            asteroids.Add(NewRock(rock.X, rock.Y, rock.Size == LARGE ? MEDIUM : SMALL));
    }

    private void LoseShip()
    {
        shipAlive = false;
        if (--lives > 0)
            timer = 60;
        else
        {
            phase = Phase.GameOver;
            timer = 120;
        }
    }

    private void NewShip()
    {
        shipAlive = true;
        shipX = 512;
        shipY = 512;
        shipDX = shipDY = 0;
        shipAngle = 0;
    }

    private void NewWave()
    {
        for (int i = 0; i < 4; i++)
            asteroids.Add(NewRock(random.Next(2) == 0 ? 0 : random.Next(1024), random.Next(128, 896), LARGE));
        waveTimer = 60;
    }

    private Item NewRock(double x, double y, int size)
    {
        double angle = random.NextDouble() * 2 * Math.PI, speed = (size == LARGE ? 0.6 : size == MEDIUM ? 1.0 : 1.5) + random.NextDouble();
        return new Item { X = x, Y = y, DX = Math.Cos(angle) * speed, DY = Math.Sin(angle) * speed, Size = size, Shape = random.Next(4) };
    }

    private static double Radius(Item rock) => rock.Size == LARGE ? 33 : rock.Size == MEDIUM ? 18 : 10.5;

    /// <summary>The rhombic hit area the player's code assumes.</summary>
    private static bool Near(Item item, double x, double y, double radius)
    {
        double dx = Math.Abs(Wrap(item.X - x, 1024)), dy = Math.Abs(Wrap(item.Y - y, 768));
        return dx <= radius && dy <= radius && dx + dy <= radius * 1.5;
    }

    private static double Wrap(double d, int range) => d - range * Math.Round(d / range);
    private static double WrapX(double x) => (x + 1024) % 1024;
    private static double WrapY(double y) => (y - 128 + 768) % 768 + 128;

    private static void Heading(int angle, out double x, out double y)
    {
        double a = -angle * Math.PI / 128;
        x = Math.Cos(a);
        y = Math.Sin(a);
    }

    // Subroutine addresses of the character set; the letter O and the digit 0 share one.
    private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ 0123456789";
    private static readonly int[] CharacterAddresses = {
        0xA78, 0xA80, 0xA8D, 0xA93, 0xA9B, 0xAA3, 0xAAA, 0xAB3, 0xABA, 0xAC1, 0xAC7, 0xACD, 0xAD2,
        0xAD8, 0xADD, 0xAE3, 0xAEA, 0xAF3, 0xAFB, 0xB02, 0xB08, 0xB0E, 0xB13, 0xB1A, 0xB1F, 0xB26,
        0xB2C, 0xADD, 0xB2E, 0xB32, 0xB3A, 0xB41, 0xB48, 0xB4F, 0xB56, 0xB5B, 0xB63 };
    private static readonly int[] RockAddresses = { 0x8F3, 0x8FF, 0x90D, 0x91A };
    private const int SaucerAddress = 0x929;

    /// <summary>The vector list of the current frame: jump word, score text, objects, halt.</summary>
    public ushort[] Draw()
    {
        var list = new List<ushort> { 0xE001 };
        string text = (score % 100000).ToString().PadLeft(5);
        if (phase == Phase.Attract)
            text += "STARTKNOEPFE";
        else if (phase == Phase.PlayerText)
            text += "SPIELER 1";
        else if (phase == Phase.GameOver)
            text += "SPIELENDE";
        Position(list, 100, 840, 1);
        foreach (char c in text)
            list.Add((ushort)(0xC000 | CharacterAddresses[Characters.IndexOf(c)]));
        foreach (var rock in asteroids)
        {
            Position(list, rock.X, rock.Y, rock.Size);
            list.Add((ushort)(0xC000 | RockAddresses[rock.Shape]));
        }
        if (saucer != null)
        {
            Position(list, saucer.X, saucer.Y, saucer.Size);
            list.Add(0xC000 | SaucerAddress);
        }
        if (phase == Phase.Playing && shipAlive)
        {
            // Two vectors of brightness 12 whose difference points where the drawn ship image points.
            Heading(ShipImage(shipAngle) * 4, out double hx, out double hy);
            int x2 = (int)Math.Round(-20 * hx - 12 * hy), y2 = (int)Math.Round(-20 * hy + 12 * hx);
            int x1 = x2 + (int)Math.Round(64 * hx), y1 = y2 + (int)Math.Round(64 * hy);
            while (x1 == 0 || x2 == 0) { x1++; x2++; }
            while (y1 == 0 || y2 == 0) { y1++; y2++; }
            Position(list, shipX, shipY, 0);
            Vector(list, 6, x1, y1, 12);
            Vector(list, 6, x2, y2, 12);
        }
        foreach (var bullet in bullets)
        {
            Position(list, bullet.X, bullet.Y, 0);
            Vector(list, 7, 0, 0, 15);
        }
        list.Add(0xB000);
        var words = new ushort[512];
        list.CopyTo(words);
        return words;
    }

    /// <summary>
    /// The game has 64 ship images: image k shows heading k*4. Images 0 and 32 stand for seven
    /// angles, 16 and 48 for one, all others for four, starting three angles before 0.
    /// </summary>
    private static int ShipImage(byte angle)
    {
        int offset = (angle + 3) & 255, k = 0;
        for (int width = 7; offset >= width; k++, width = k % 32 == 0 ? 7 : k % 32 == 16 ? 1 : 4)
            offset -= width;
        return k;
    }

    private static void Position(List<ushort> list, double x, double y, int scale)
    {
        list.Add((ushort)(0xA000 | ((int)y & 0x3FF)));
        list.Add((ushort)((scale << 12) | ((int)x & 0x3FF)));
    }

    private static void Vector(List<ushort> list, int opcode, int dx, int dy, int brightness)
    {
        list.Add((ushort)((opcode << 12) | (dy < 0 ? 0x400 : 0) | Math.Abs(dy)));
        list.Add((ushort)((brightness << 12) | (dx < 0 ? 0x400 : 0) | Math.Abs(dx)));
    }
}
