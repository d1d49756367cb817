/*
 * Tracks the objects seen in each frame of an asteroid-shooting game and estimates how each one
 * moves, then predicts hits from that. Each frame, Clear saves the current asteroids and bullets
 * as the previous frame's lists. AddAsteroid and AddBullet then refill the lists, and
 * PostprocessStatus runs after the ship and saucer fields are set. Each new object is matched to
 * an old one near its predicted position, and its velocity becomes a smoothed average of the
 * measured steps. CheckForHitIterative steps a bullet forward against one object, and the hit
 * flags, aim queries and PredictStatus are all built on it. PredictStatus fills this instance with
 * another status projected some frames ahead.
 */
using System;

namespace PlayerLogic;

public class GameStatus
{
    /// <summary>
    /// Sets the length of both asteroid arrays, so at most this many asteroids can be added between
    /// Clear calls.
    /// </summary>
    public const int MAXASTEROIDS = 30;
    public const int MAXBULLETS = 10;
    /// <summary>
    /// Distance a shot moves per frame along a direction vector; it scales new ship bullets,
    /// simulated shots and the bullet matching reach.
    /// </summary>
    public const int BULLETSPEED = 8;

    public long frameNumber;
    public int latenz;

    public int framesToFire;

    public long score;

    // Ship
    public bool hasShip;
    public int shipX;
    public int shipY;
    public byte shipAngle;
    public byte shipExpectedAngle;
    /// <summary>
    /// Scaled by BULLETSPEED and added to the ship's velocity to give a new ship bullet its
    /// velocity.
    /// </summary>
    public double shipAX;
    public double shipAY;
    /// <summary>
    /// Direction of the simulated shot in NextHitDistance, WillHitSomething and WillHitSaucer.
    /// </summary>
    public double shipEX;
    public double shipEY;
    public double shipPX;
    public double shipPY;
    public double shipRX;
    public double shipRY;
    /// <summary>
    /// Per-frame ship velocity, added to new ship bullets and used by PredictStatus to move the
    /// ship forward.
    /// </summary>
    public double shipDX;
    public double shipDY;

    // Aim target
    public int targetX;
    public int targetY;
    public double interceptX;
    public double interceptY;

    // Saucer
    public bool hasSaucer;
    /// <summary>
    /// Clear copies hasSaucer here, so it holds whether a saucer was present in the previous frame.
    /// </summary>
    public bool hadSaucer;
    public Saucer saucer;

    // 30 Asteroids
    public int numAsteroids;
    public Asteroid[] asteroids;
    /// <summary>
    /// Snapshot of the previous frame's asteroids, written by Clear and read when matching new
    /// asteroids.
    /// </summary>
    public int numAsteroidsOld;
    public Asteroid[] asteroidsOld;

    // 10 bullets
    public bool hasCriticalBullet;
    public int numBullets;
    public Bullet[] bullets;
    /// <summary>
    /// Snapshot of the previous frame's bullets, which lets PostprocessStatus carry over age,
    /// shooter and velocity.
    /// </summary>
    public int numBulletsOld;
    public Bullet[] bulletsOld;


    private struct EventBufferEntry
    {
        byte frameId;
        byte keys;
    }

    /// <summary>
    /// Appends an asteroid and matches it against the previous frame at once, so Clear must have
    /// saved that frame first. frameFactor is the number of frames between the two readings, and it
    /// must be nonzero because it divides the step.
    /// </summary>
    public void AddAsteroid(int x, int y, int type, int size, int frameFactor)
    {
        asteroids[numAsteroids].X = x;
        asteroids[numAsteroids].Y = y;
        asteroids[numAsteroids].Type = type;
        asteroids[numAsteroids].Size = size;
        //Velocity (x+=DX*frameFactor)
        asteroids[numAsteroids].HasDirection = false;
        // Matching looks only at the new entry's own fields, so each asteroid is matched as soon
        // as it is added.
        int previousIndex = FindPreviousAsteroid(numAsteroids, frameFactor);
        if (previousIndex >= 0)
        {
            // Integer division truncates toward zero: a step of 5 units over frameFactor 2 gives
            // 2.
            int dx = Utility.normalizeX(x - asteroidsOld[previousIndex].X) / frameFactor, dy = Utility.normalizeY(y - asteroidsOld[previousIndex].Y) / frameFactor;
            asteroids[numAsteroids].HasDirection = true;
            if (asteroidsOld[previousIndex].HasDirection)
            {
                // Exponential smoothing: an old DX of 2.0 and a measured step of 3 give
                // 2.0*0.9+3*0.1 = 2.1.
                asteroids[numAsteroids].DX = asteroidsOld[previousIndex].DX * 0.9f + dx * 0.1f;
                asteroids[numAsteroids].DY = asteroidsOld[previousIndex].DY * 0.9f + dy * 0.1f;
            }
            else
            {
                asteroids[numAsteroids].DX = dx;
                asteroids[numAsteroids].DY = dy;
            }
        }
        numAsteroids++;
    }

    /// <summary>
    /// Returns the index of the old asteroid of the same size and type that best explains the new
    /// position, or -1 if none does. Two old asteroids can match the same new one, and one old
    /// asteroid can match several new ones.
    /// </summary>
    private int FindPreviousAsteroid(int current, int frameFactor)
    {
        int indexBest = -1, bestDistance = 1 << 20;
        int indexSafe = -1, safeDistance = 1 << 20;
        int cx = asteroids[current].X, cy = asteroids[current].Y;
        for (int i = 0; i < numAsteroidsOld; i++)
        {
            if (asteroids[current].Size == asteroidsOld[i].Size && asteroids[current].Type == asteroidsOld[i].Type)
            {
                if (asteroidsOld[i].HasDirection)
                {
                    // Distance from the old asteroid's predicted position, rounded to the nearest
                    // unit: an old X of 100 with DX 1.6 and frameFactor 2 predicts 103, so a new X
                    // of 104 gives dist 1, a match.
                    int dx = Utility.normalizeX(asteroidsOld[i].X + (int)(asteroidsOld[i].DX * frameFactor + 0.5) - cx), dy = Utility.normalizeY(asteroidsOld[i].Y + (int)(asteroidsOld[i].DY * frameFactor + 0.5) - cy);
                    int dist = dx * dx + dy * dy;
                    // A squared distance under 9 means the prediction missed by less than 3 units.
                    if (dist < 9 && dist < bestDistance)
                    {
                        bestDistance = dist;
                        indexBest = i;
                    }
                }
                else
                {
                    int dx = Utility.normalizeX(asteroidsOld[i].X - cx), dy = Utility.normalizeY(asteroidsOld[i].Y - cy);
                    int dist = dx * dx + dy * dy;
                    // With no velocity known yet, an old asteroid within 8 units (squared distance
                    // under 64) is kept as a fallback candidate.
                    if (dist < 64 && dist < safeDistance)
                    {
                        safeDistance = dist;
                        indexSafe = i;
                    }
                }
            }
        }
        // A prediction-based match always beats a fallback, even a closer fallback.
        if (indexBest < 0)
        {
            return indexSafe;
        }
        return indexBest;
    }

    /// <summary>
    /// Appends a bullet with no history; age, velocity, shooter and danger are filled in later by
    /// PostprocessStatus. frameFactor is not read here.
    /// </summary>
    public void AddBullet(int x, int y, int frameFactor)
    {
        bullets[numBullets].X = x;
        bullets[numBullets].Y = y;
        bullets[numBullets].HasDirection = false;
        bullets[numBullets].IsDangerous = false;
        bullets[numBullets].FromSaucer = false;
        bullets[numBullets].LifeCounter = 0;
        numBullets++;
    }

    public GameStatus()
    {
        frameNumber = 0L;
        latenz = 2;
        framesToFire = 0;
        score = 0L;
        hasShip = false;
        shipX = 0;
        shipY = 0;
        shipAngle = 0;
        shipAX = 0.0;
        shipAY = 0.0;
        shipDX = 0.0;
        shipDY = 0.0;
        shipRX = 0.0;
        shipRY = 0.0;
        shipPX = 0.0;
        shipPY = 0.0;
        hasSaucer = false;
        hadSaucer = false;
        saucer.X = 0;
        saucer.Y = 0;
        saucer.DX = 0.0;
        saucer.DY = 0.0;
        saucer.Size = 0;
        numAsteroids = 0;
        asteroids = new Asteroid[MAXASTEROIDS];
        numAsteroidsOld = 0;
        asteroidsOld = new Asteroid[MAXASTEROIDS];
        hasCriticalBullet = false;
        numBullets = 0;
        bullets = new Bullet[MAXBULLETS];
        numBulletsOld = 0;
        bulletsOld = new Bullet[MAXBULLETS];

        for (int i = 0; i < MAXBULLETS; i++)
        {
            bullets[i].X = 0;
            bullets[i].Y = 0;
        }
    }

    /// <summary>
    /// Starts a new frame by copying the current lists into the old ones before the counts are
    /// zeroed. Run in the other order, the matching would find no previous objects.
    /// </summary>
    public void Clear()
    {
        numAsteroidsOld = numAsteroids;
        for (int i = 0; i < numAsteroids; i++)
        {
            asteroidsOld[i] = asteroids[i];
        }
        numBulletsOld = numBullets;
        for (int i = 0; i < numBullets; i++)
        {
            bulletsOld[i] = bullets[i];
        }
        hasShip = false;
        hadSaucer = hasSaucer;
        hasSaucer = false;

        hasCriticalBullet = false;
        numAsteroids = 0;
        numBullets = 0;

        // -1 in targetX marks that no aim target has been set for the new frame.
        targetX = -1;
    }

    /// <summary>
    /// Must run after all bullets are added and the ship and saucer fields are set for the frame,
    /// because new bullets are attributed by their distance to both. It matches bullets to the
    /// previous frame, flags ones closing on the ship, and then recomputes the hit flags.
    /// </summary>
    public void PostprocessStatus(int frameFactor)
    {
        for (int i = 0; i < numBullets; i++)
        {
            int bx = bullets[i].X, by = bullets[i].Y;
            int idx = FindPreviousBullet(i, frameFactor);
            if (idx >= 0)
            {
                // A bullet's age grows by the frames elapsed since the matched old one, so it
                // counts frames and not readings.
                bullets[i].LifeCounter = bulletsOld[idx].LifeCounter + frameFactor;
                int dx = Utility.normalizeX(bx - bulletsOld[idx].X) / frameFactor;
                int dy = Utility.normalizeY(by - bulletsOld[idx].Y) / frameFactor;
                bullets[i].FromSaucer = bulletsOld[idx].FromSaucer;
                bullets[i].HasDirection = true;
                if (bulletsOld[idx].HasDirection)
                {
                    bullets[i].DX = bulletsOld[idx].DX * 0.9f + dx * 0.1f;
                    bullets[i].DY = bulletsOld[idx].DY * 0.9f + dy * 0.1f;
                }
                else
                {
                    bullets[i].DX = dx;
                    bullets[i].DY = dy;
                }
                double offx = Utility.normalizeX(bx - shipX), offy = Utility.normalizeY(by - shipY);
                double dirx = bullets[i].DX, diry = bullets[i].DY;
                double distOld = offx * offx + offy * offy;
                double distNew = (dirx + offx) * (dirx + offx) + (diry + offy) * (diry + offy);
                // Dangerous means the next step brings the bullet closer to the ship and leaves it
                // within 27 units. An offset of (30,0) with DX -8 gives distNew 484, under 729 and
                // below distOld 900, so it is flagged.
                if (distOld > distNew && distNew <= 27.0 * 27.0)
                {
                    bullets[i].IsDangerous = true;
                    hasCriticalBullet = true;
                }
            }
            else
            {
                // An unmatched bullet is treated as just fired, and it is credited to whichever of
                // ship or saucer is closer.
                int distToS = int.MaxValue, distToC = int.MaxValue;
                if (hasShip)
                {
                    int cox = Utility.normalizeX(bx - shipX), coy = Utility.normalizeY(by - shipY);
                    distToS = cox * cox + coy * coy;
                }
                if (hasSaucer)
                {
                    int cox = Utility.normalizeX(bx - saucer.X), coy = Utility.normalizeY(by - saucer.Y);
                    distToC = cox * cox + coy * coy;
                }
                // If neither ship nor saucer is present, both distances stay at int.MaxValue and
                // the bullet is taken as a ship bullet.
                if (distToC < distToS)
                {
                    bullets[i].FromSaucer = true;
                }
                else
                {
                    // New Ship-Bullet: Direction = Direction/Speed of Ship
                    bullets[i].DX = shipAX * BULLETSPEED + shipDX;
                    bullets[i].DY = shipAY * BULLETSPEED + shipDY;
                    bullets[i].HasDirection = true;
                }
            }
        }
        // Bullet velocities must be final before this, since IsHitSoon simulates every bullet.
        for (int i = 0; i < numAsteroids; i++)
        {
            asteroids[i].IsHit = IsHitSoon(i);
        }
        // Reset first because the loop only ever sets the flag to true.
        saucer.IsHit = false;
        for (int i = 0; i < numBullets; i++)
        {
            if (CheckForHitIterative(bullets[i].X, bullets[i].Y, bullets[i].DX, bullets[i].DY, bullets[i].FramesLeft, saucer) >= 0)
            {
                saucer.IsHit = true;
            }
        }
    }

    /// <summary>
    /// Same two-tier matching as for asteroids, but across all old bullets, since bullets carry no
    /// size or type.
    /// </summary>
    int FindPreviousBullet(int current, int frameFactor)
    {
        int indexBest = -1, bestDistance = 1 << 20;
        int indexSafe = -1, safeDistance = 1 << 20;
        int cx = bullets[current].X, cy = bullets[current].Y;
        for (int i = 0; i < numBulletsOld; i++)
        {
            if (bulletsOld[i].HasDirection)
            {
                //Last Bullet has a Direction: test for distance to predicted Position
                int dx = Utility.normalizeX(bulletsOld[i].X + (int)(bulletsOld[i].DX * frameFactor) - cx), dy = Utility.normalizeY(bulletsOld[i].Y + (int)(bulletsOld[i].DY * frameFactor) - cy);
                int dist = dx * dx + dy * dy;
                if (dist < 9 && dist < bestDistance)
                {
                    bestDistance = dist;
                    indexBest = i;
                }
            }
            else
            {
                //Last Bullet has no Direction: Test for close Position but preferr predicted over these ones
                int dx = Utility.normalizeX(cx - bulletsOld[i].X), dy = Utility.normalizeY(cy - bulletsOld[i].Y);
                // Subtracting 64 has no effect on which match wins. Only an old bullet within two
                // shot steps a frame counts, so a new shot is not matched to one far away.
                int dist = dx * dx + dy * dy - 64;
                // With frameFactor 1 the reach is 16, so an old bullet counts only if its squared
                // distance is under 256.
                int reach = 2 * BULLETSPEED * frameFactor;
                if (dx * dx + dy * dy < reach * reach && dist < safeDistance)
                {
                    safeDistance = dist;
                    indexSafe = i;
                }
            }
        }
        if (indexBest < 0)
        {
            return indexSafe;
        }
        return indexBest;
    }

    /// <summary>
    /// True if any current bullet, flown for its remaining FramesLeft, reaches the asteroid at
    /// index idx.
    /// </summary>
    public bool IsHitSoon(int idx)
    {
        for (int b = 0; b < numBullets; b++)
        {
            if (CheckForHitIterative(bullets[b].X, bullets[b].Y, bullets[b].DX, bullets[b].DY, bullets[b].FramesLeft, asteroids[idx]) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first frame, counting from 0, in which the bullet lies within obj.Radius of obj,
    /// or -1 if that never happens within framesLeft frames. A framesLeft of zero or less gives -1.
    /// </summary>
    public static int CheckForHitIterative(double bx, double by, double bdx, double bdy, int framesLeft, GameObject obj)
    {

        // Works in the object's frame: the bullet's offset is moved by its own velocity minus the
        // object's, so the object is kept fixed at the origin.
        bx = Utility.normalizeX(bx - obj.X); by = Utility.normalizeY(by - obj.Y);
        for (int f = 0; f < framesLeft; f++)
        {
            if (Utility.IsInside(bx, by, obj.Radius))
            {
                return f;
            }
            bx = Utility.normalizeX(bx + bdx - obj.DX);
            by = Utility.normalizeY(by + bdy - obj.DY);
        }
        return -1;
    }

    /// <summary>
    /// Simulates a shot fired now along shipEX/shipEY and returns how many frames until it first
    /// strikes an asteroid not already flagged IsHit, or the saucer. It returns -1 if nothing is
    /// struck within 70 frames.
    /// </summary>
    public int NextHitDistance()
    {
        // The shot starts 3.5 direction lengths ahead of the ship's position.
        double x0 = shipX + shipEX * 3.5, y0 = shipY + shipEY * 3.5;
        double bdx = shipEX * BULLETSPEED, bdy = shipEY * BULLETSPEED;
        int best = int.MaxValue;
        for (int a = 0; a < numAsteroids; a++)
        {
            if (!asteroids[a].IsHit)
            {
                int frames = CheckForHitIterative(x0, y0, bdx, bdy, 70, asteroids[a]);
                if (frames >= 0 && frames < best)
                {
                    best = frames;
                }
            }
        }
        if (hasSaucer)
        {
            int frames = CheckForHitIterative(x0, y0, bdx, bdy, 70, saucer);
            if (frames >= 0 && frames < best)
            {
                best = frames;
            }
        }
        // Any hit gives a value below 70, so best only reaches this test unchanged when nothing
        // was struck.
        if (best >= (1 << 27) - 1)
        {
            return -1;
        }
        return best;
    }

    /// <summary>
    /// Asks the same question as NextHitDistance &gt;= 0, but returns at the first hit instead of
    /// scanning for the earliest.
    /// </summary>
    public bool WillHitSomething()
    {
        double x0 = shipX + shipEX * 3.5, y0 = shipY + shipEY * 3.5;
        double bdx = shipEX * BULLETSPEED, bdy = shipEY * BULLETSPEED;
        for (int a = 0; a < numAsteroids; a++)
        {
            if (!asteroids[a].IsHit)
            {
                if (CheckForHitIterative(x0, y0, bdx, bdy, 70, asteroids[a]) >= 0)
                {
                    return true;
                }
            }
        }
        if (hasSaucer)
        {
            if (CheckForHitIterative(x0, y0, bdx, bdy, 70, saucer) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same simulated shot, tested only against the saucer, and regardless of saucer.IsHit.
    /// </summary>
    public bool WillHitSaucer()
    {
        if (hasSaucer)
        {
            double x0 = shipX + shipEX * 3.5, y0 = shipY + shipEY * 3.5;
            double bdx = shipEX * BULLETSPEED, bdy = shipEY * BULLETSPEED;
            int frames = CheckForHitIterative(x0, y0, bdx, bdy, 70, saucer);
            return frames >= 0;
        }
        return false;
    }

    /// <summary>
    /// Overwrites this instance with real moved frames ahead at constant velocity. The old lists,
    /// score, targets and danger flags are not touched, so the result suits hit queries but not
    /// later frame matching.
    /// </summary>
    public void PredictStatus(GameStatus real, int frames)
    {
        frameNumber = real.frameNumber + frames;
        latenz = real.latenz;
        // Set to true whether or not real had a ship.
        hasShip = true;
        // Ship and saucer positions are truncated toward zero, while asteroids and bullets below
        // are rounded by adding 0.5.
        shipX = (int)(real.shipX + real.shipDX * frames);
        shipY = (int)(real.shipY + real.shipDY * frames);
        shipAngle = real.shipAngle;
        shipAX = real.shipAX;
        shipAY = real.shipAY;
        shipEX = real.shipEX;
        shipEY = real.shipEY;
        shipDX = real.shipDX;
        shipDY = real.shipDY;
        hasSaucer = real.hasSaucer;
        // A saucer with no known direction stays where it was.
        saucer.X = (int)(real.saucer.X + (real.saucer.HasDirection ? real.saucer.DX * frames : 0.0));
        saucer.Y = (int)(real.saucer.Y + (real.saucer.HasDirection ? real.saucer.DY * frames : 0.0));
        saucer.Size = real.saucer.Size;
        saucer.HasDirection = real.saucer.HasDirection;
        saucer.DX = real.saucer.DX;
        saucer.DY = real.saucer.DY;
        numAsteroids = real.numAsteroids;
        for (int a = 0; a < numAsteroids; a++)
        {
            asteroids[a].Type = real.asteroids[a].Type;
            asteroids[a].Size = real.asteroids[a].Size;
            asteroids[a].HasDirection = real.asteroids[a].HasDirection;
            if (asteroids[a].HasDirection)
            {
                asteroids[a].DX = real.asteroids[a].DX;
                asteroids[a].DY = real.asteroids[a].DY;
                // Adding 0.5 before the cast rounds positive values: 10 plus 1.3 times 3 is 13.9,
                // and 14.4 truncates to 14.
                asteroids[a].X = (int)(real.asteroids[a].X + asteroids[a].DX * frames + 0.5);
                asteroids[a].Y = (int)(real.asteroids[a].Y + asteroids[a].DY * frames + 0.5);
            }
            else
            {
                asteroids[a].X = real.asteroids[a].X;
                asteroids[a].Y = real.asteroids[a].Y;
            }
        }
        numBullets = real.numBullets;
        for (int b = 0; b < numBullets; b++)
        {
            // Asteroid and bullet positions are projected without normalization, as for the ship.
            // A bullet's age and shooter go with it, its age moved on by the frames projected.
            bullets[b].HasDirection = real.bullets[b].HasDirection;
            bullets[b].LifeCounter = real.bullets[b].LifeCounter + frames;
            bullets[b].FromSaucer = real.bullets[b].FromSaucer;
            if (bullets[b].HasDirection)
            {
                bullets[b].DX = real.bullets[b].DX;
                bullets[b].DY = real.bullets[b].DY;
                bullets[b].X = (int)(real.bullets[b].X + bullets[b].DX * frames + 0.5);
                bullets[b].Y = (int)(real.bullets[b].Y + bullets[b].DY * frames + 0.5);
            }
            else
            {
                bullets[b].X = real.bullets[b].X;
                bullets[b].Y = real.bullets[b].Y;
            }
        }
        // The hit flags are recomputed on the projected positions and ages.
        for (int a = 0; a < numAsteroids; a++)
        {
            // Bullets are projected before this loop because IsHitSoon reads the projected bullet
            // positions and ages.
            asteroids[a].IsHit = IsHitSoon(a);
        }
        saucer.IsHit = false;
        for (int b = 0; b < numBullets; b++)
        {
            if (CheckForHitIterative(bullets[b].X, bullets[b].Y, bullets[b].DX, bullets[b].DY, bullets[b].FramesLeft, saucer) >= 0)
            {
                saucer.IsHit = true;
            }
        }
    }
}
