/*
 * Plays the game over UDP. Connect opens a socket toward the server, and Run loops: it sends an
 * 8-byte key packet, steps the screen state machine, then receives and decodes a frame of vector
 * commands into the shared GameStatus and the on-screen text. While a game is running, the current
 * Behaviour picks the keys for the next packet. Stop, Disconnect and the PlayerBehaviour setter
 * act on the loop only through volatile flags and a lock-guarded hand-over that Run checks at the
 * top of each iteration.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace PlayerLogic
{
	public class PlayerWorker
	{
		public enum State
		{
			NONE,
			SELECT,
			PREGAME,
			RUNNING,
			GAMEOVER,
			ENTERHIGHSCORE
		};

		/// <summary>
		/// Offsets in the key packet: byte 6 holds the key flags, and byte 7 holds a ping counter
		/// that the reply must echo at frame byte 1025.
		/// </summary>
		private const int KEYIDX = 6;
		private const int PINGIDX = 7;

		private const byte KEY_HYPERSPACE = 1;
		private const byte KEY_FIRE = 2;
		private const byte KEY_THRUST = 4;
		private const byte KEY_RIGHT = 8;
		private const byte KEY_LEFT = 16;
		private const byte KEY_START = 32;
		
		private DateTime startTime = DateTime.Now;
		private long frameCounter = 0;
		/// <summary>
		/// A value of zero or below means there is no frame limit (see the RUNNING case in
		/// StateControl).
		/// </summary>
		private long frameLimit = -1;
		private readonly FeedbackTarget feedback;
		private string address;
		private readonly GameStatus gameState;
		/// <summary>
		/// Because it is static, all workers share one lock for behaviour hand-overs.
		/// </summary>
		private static object behaviourLocker = new object();

		/// <summary>
		/// Narrowed each frame by the ship's drawn rotation and shifted by 3 for each turn key; its
		/// Value becomes shipAngle.
		/// </summary>
		private Utility.Interval angleInterval;

		private Socket socket;
		private EndPoint localEndpoint;
		private IPEndPoint serverEndpoint;
		private IPEndPoint receiveEndpoint;
		private volatile bool serverResponding;
		private volatile bool connected;
		private volatile bool loop;
		private volatile bool stop;
		private volatile bool busy;
		/// <summary>
		/// True while a Run iteration may touch the socket, and Disconnect waits on it.
		/// </summary>
		private volatile bool inFrame;
		private bool nameSend;
		private State currentState = State.NONE;
		/// <summary>
		/// The characters drawn in the last decoded frame; InterpretFrame rebuilds it and
		/// StateControl matches it.
		/// </summary>
		private string textContent = "";
		private Behaviour behaviour;
		private Behaviour newBehaviour;
		public bool ServerResponding { get { return serverResponding; } }
		public bool Connected { get { return connected; } }
		public bool Loop { get { return loop; } set { loop = value; } }
		/// <summary>
		/// While running, the first five drawn characters are parsed as the score; otherwise, or if
		/// they don't parse, the decoded score is used.
		/// </summary>
		public long ReadScore {
			get {
				int val;
				if(currentState==State.RUNNING && textContent.Length>=5 && Int32.TryParse(textContent.Substring(0, 5), out val))
					return val;
				return gameState.score;
			}
		}
		public long FrameLimit { get { return frameLimit; } set { frameLimit = value; } }
		/// <summary>
		/// The setter only queues the value. Run adopts it at the start of its next iteration, so
		/// until then the getter still returns the old behaviour.
		/// </summary>
		public Behaviour PlayerBehaviour { get { return behaviour; } set { lock(behaviourLocker) { newBehaviour = value; } } }

		public PlayerWorker(FeedbackTarget feedback)
		{
			this.feedback = feedback;
			gameState = new GameStatus();
			angleInterval = new Utility.Interval(253, 3);
			serverResponding = false;
			connected = false;
			loop = false;
			stop = false;
			// Starts true and turns false only when Run leaves its loop.
			busy = true;
			nameSend = false;
			textContent = "";
		}


		////////////////////////////////////////////////////////////////////////////////

		public void Connect(string address, int port)
		{
			this.address = address;
			localEndpoint = new IPEndPoint(IPAddress.Any, 0);
			IPAddress ip;
			// An address that doesn't parse as an IP, host names included, falls back to loopback,
			// and the port is fixed at 1979.
			if(!IPAddress.TryParse(address, out ip))
				IPAddress.TryParse("127.0.0.1", out ip);
			serverEndpoint = new IPEndPoint(ip, 1979);
			receiveEndpoint = new IPEndPoint(ip, 1979);
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.ReceiveBufferSize = 1200;
			socket.Blocking = true;
			socket.Bind(localEndpoint);
			connected = true;
		}


		////////////////////////////////////////////////////////////////////////////////

		public void Disconnect()
		{
			// Clearing connected first makes Run skip the socket on its next iteration, and the
			// barrier keeps this write ahead of the inFrame reads below.
			connected = false;
			Thread.MemoryBarrier();
			// Waits for the loop to finish any iteration that uses the socket before closing
			// it.
			while (inFrame)
				Thread.Sleep(100);
			socket.Shutdown(SocketShutdown.Both);
			socket.Close();
		}

		////////////////////////////////////////////////////////////////////////////////

		public void Stop()
		{
			// Run checks this only at the top of its loop, so the current iteration finishes
			// first.
			stop = true;
		}


		////////////////////////////////////////////////////////////////////////////////

		public bool Busy { get { return busy; } }
		////////////////////////////////////////////////////////////////////////////////

		public void Run()
		{
			// The buffer must hold at least 1026 bytes: the vector list, then the frame counter at
			// 1024 and the ping echo at 1025.
			byte[] frame = new byte[1050];
			byte[] keyMessage = new byte[8];
			// The packet is the ASCII prefix, then the key byte and the ping byte; after each send
			// the key byte is reset to 64 and key flags are OR-ed onto it.
			new ASCIIEncoding().GetBytes("ctmame").CopyTo(keyMessage, 0);
			keyMessage[KEYIDX] = 64;
			keyMessage[PINGIDX] = 0;
			// send holds the keys of the packet just sent, and last holds those of the packet
			// before it; the heading update uses both.
			byte send = 0, last = 0, idx = 0;
			int sendCounter = 0;
			while (!stop)
			{
				lock(behaviourLocker)
				{
					if(behaviour != newBehaviour)
						behaviour = newBehaviour;
				}
				// inFrame is set before connected is read, so Disconnect cannot close the socket
				// between that check and the send.
				inFrame = true;
				Thread.MemoryBarrier();
				if (!connected)
				{
					inFrame = false;
					currentState = State.NONE;
					Thread.Sleep(1000);
					continue;
				}
				sendCounter++;
				// Each send bumps the ping byte, and the key decision for the next packet starts
				// again from 64.
				keyMessage[PINGIDX]++;
				socket.SendTo(keyMessage, 8, SocketFlags.None, serverEndpoint);
				last = send;
				send = keyMessage[KEYIDX];
				keyMessage[KEYIDX] = 64;
				feedback.UpdateView(gameState);
				StateControl();
				// Outside a game the loop presses a key for 60 iterations and releases it for the
				// next 60 (counters 1–59 press, 60–119 release): start on the select screen,
				// hyperspace on other screens that aren't pregame.
				if(currentState==State.SELECT && sendCounter/60%2==0)
					keyMessage[KEYIDX] |= KEY_START;
				else if((currentState!=State.RUNNING && currentState!=State.PREGAME) && sendCounter/60%2==0)
					keyMessage[KEYIDX] |= KEY_HYPERSPACE;
				if(ReceiveFrame(frame))
				{
					int frameFactor;
					// A reply is expected to carry the next frame counter and this ping. If it
					// doesn't, the key history is dropped and frameFactor becomes the counter gap
					// modulo 256, at least 1. For example, idx 250 is incremented to 251 before
					// the compare, and a counter of 2 gives 2−251+1 = −248, plus 256 = 8.
					if(frame[1024+0]!=unchecked(++idx) || frame[1024+1]!=keyMessage[PINGIDX])
					{
						last = 0; send = 0;
						frameFactor = frame[1024+0] - idx + 1;
						while(frameFactor<0)
							frameFactor += 256;
						if(frameFactor==0)
							frameFactor = 1;
						idx = frame[1024+0];
					}
					else
						frameFactor = 1;
					frameCounter += frameFactor;
					gameState.frameNumber = frameCounter;
					InterpretFrame(frame, gameState, frameFactor);
					// The heading interval is shifted by the turn key of the packet before the one
					// just sent and narrowed by the rotation drawn in this frame. The keys just
					// sent then give the expected heading one step ahead.
					if(gameState.hasShip)
					{
						if((last&KEY_LEFT)!=0)
							angleInterval.Shift(-3);
						else if((last&KEY_RIGHT)!=0)
							angleInterval.Shift(3);
						angleInterval.Intersect(Utility.AngleIntervalFromShipRotation(gameState.shipRX, gameState.shipRY));
						gameState.shipAngle = angleInterval.Value;
						// With 256 units to a turn, (256 − a)·π/128 radians: a = 64 gives 3π/2,
						// which is the direction (0, −1).
						double angle = (256-gameState.shipAngle) * (Math.PI/128.0);
						gameState.shipAX = (float)Math.Cos(angle);
						gameState.shipAY = (float)Math.Sin(angle);
						gameState.shipExpectedAngle = gameState.shipAngle;
						if((send&KEY_LEFT)!=0)
							gameState.shipExpectedAngle -= 3;
						else if((send&KEY_RIGHT)!=0)
							gameState.shipExpectedAngle += 3;
						angle = (256-gameState.shipExpectedAngle) * (Math.PI/128.0);
						gameState.shipEX = (float)Math.Cos(angle);
						gameState.shipEY = (float)Math.Sin(angle);
					}
					// Behaviour keys are merged only while running and only in an iteration where
					// ReceiveFrame returned true.
					if(behaviour!=null && currentState==State.RUNNING)
						keyMessage[KEYIDX] |= behaviour.AnalyzeFrame(gameState, frameFactor, feedback);
				}
				inFrame = false;
			}
			// Reached only after Stop; from here Busy reports false.
			busy = false;
			currentState = State.NONE;
			feedback.AcknowledgeExit();
		}

		////////////////////////////////////////////////////////////////////////////////

		private bool ReceiveFrame(byte[] frame)
		{
			// wait until we receive it or we timed out (in microseconds)
			if (socket.Poll (500000, SelectMode.SelectRead))
			{
				EndPoint endpoint = receiveEndpoint;
				try
				{
					// Drains every queued packet so the buffer ends with the newest frame; a text
					// packet ends the call with false.
					do
					{
						// a short packet carries a text message
						if (socket.ReceiveFrom (frame, ref endpoint) < 1026)
						{
							string text = Encoding.UTF8.GetString (frame);
							// The whole buffer is decoded, so only its leading characters are
							// compared. A "busy " reply carries a number in the next five
							// characters, and the thread sleeps 17 ms per unit plus a second:
							// 00120 sleeps 3040 ms.
							if (text.Substring (0, 5) == "busy ")
							{
								int seconds;
								Int32.TryParse(text.Substring(5, 5), out seconds);
								Console.WriteLine("Server busy, waiting {0} seconds...", seconds*17/1000+1);
								Thread.Sleep(17*seconds + 1000);
							}
							else if (text.Substring(0, 9) == "game over")
							{
									Console.WriteLine("Game over, score: {0}", gameState.score);
									Stop();
							}
							else
								serverResponding = false;
							return false;
						}
						// The name packet goes out once per worker, after the first full-size
						// packet.
						if (!nameSend)
						{
							// The packet is 38 bytes: the ASCII prefix and name, padded with
							// zeros.
							byte[] sendFrame = new byte[38];
							for (int i = 0; i < 38; i++)
								sendFrame [i] = 0;
							new ASCIIEncoding ().GetBytes ("ctnameSampleBot").CopyTo (sendFrame, 0);
							socket.SendTo (sendFrame, 38, SocketFlags.None, serverEndpoint);
							nameSend = true;
						}
					}
					while(socket.Poll(0, SelectMode.SelectRead));
				}
				catch (Exception exception)
				{
					// Any exception while receiving resets the state machine and pauses for a
					// second before returning false.
					currentState = State.NONE;
					Thread.Sleep(1000);
					serverResponding = false;
					return false;
				}
				serverResponding = true;
			}
			return true;
		}

		////////////////////////////////////////////////////////////////////////////////

		private void StateControl()
		{
			// Called before the new frame is received, so it works from the text and ship decoded
			// in the previous iteration.
			switch (currentState)
			{
				case State.NONE:
					// NONE resets score and frame count on every call until a screen is
					// recognised; the highscore text is checked last and so wins over the others.
					gameState.score = 0;
					frameCounter = 0;
					if(textContent.IndexOf("STARTKN0EPFE")!=-1)
						currentState = State.SELECT;
					else if(gameState.hasShip)
						currentState = State.RUNNING;
					if(textContent.IndexOf("BUCHSTABENWAHL")!=-1)
						currentState = State.ENTERHIGHSCORE;
					break;
				case State.SELECT:
					if(textContent.IndexOf("SPIELER 1")!=-1)
					{
						currentState = State.PREGAME;
						Console.WriteLine("Game starting...");
					}
					break;
				case State.PREGAME:
					// The first frame with a ship resets the counters and starts the clock used in
					// the game log.
					if(gameState.hasShip)
					{
						gameState.score = 0;
						frameCounter = 0;
						startTime = DateTime.Now;
						currentState = State.RUNNING;
					}
					break;
				case State.RUNNING:
					// The game ends at the frame limit, or once the ship is gone and the end text
					// shows. One log line is then appended, and file errors are ignored; Minutes
					// is the minutes component of the elapsed time (0 to 59).
					if( (frameLimit>0 && frameCounter>=frameLimit) || (!gameState.hasShip && textContent.IndexOf("SPIELENDE")!=-1) )
					{
						try
						{
							var fs = new System.IO.StreamWriter("asteroid_games.log", true);
							fs.WriteLine("{0} - {1} min, {2} frames - Score: {3}", startTime.ToString("yyyyMMdd-HHmm"), DateTime.Now.Subtract(startTime).Minutes, frameCounter, gameState.score);
							fs.Close();
						}
						catch(Exception e)
						{
						}
						Console.WriteLine("Game over, score: {0}", gameState.score);
						currentState = State.GAMEOVER;
						// With Loop set, the worker keeps running and waits for the next game.
						if(!loop)
							Stop();
					}
					break;
				case State.GAMEOVER:
					if(textContent.IndexOf("BUCHSTABENWAHL")!=-1)
						currentState = State.ENTERHIGHSCORE;
					else if(textContent.IndexOf("STARTKN0EPFE")!=-1)
						currentState = State.SELECT;
					break;
				case State.ENTERHIGHSCORE:
					if(textContent.IndexOf("STARTKN0EPFE")!=-1)
						currentState = State.SELECT;
					break;
			}
		}
		
		////////////////////////////////////////////////////////////////////////////////

		public void InterpretFrame(byte[] frame, GameStatus game, int frameFactor)
		{
			// turn each byte pair into the word it represents
			ushort[] line = new ushort[512];
			// The top four bits of each word pick the command. x, y and size carry over from the
			// last 0xA word, and step counts how many of the ship's two outline vectors have been
			// seen.
			int y = 0, x = 0, s = 0, dx = 0, size = 0, brightness = 0, shipOX = 0, shipOY = 0, step = 0;
			// game.Clear runs before the header check, so a frame that fails the check leaves game
			// as Clear left it and textContent empty.
			textContent = "";
			game.Clear();
			for (int i = 0; i < 512; i++)
				line[i] = (ushort)(frame[2 * i] | (frame[2 * i + 1] << 8));
			if (line [0] != 0xE001 && line [0] != 0xE201)
				return;
			for (int i = 1; i < 512; )
			{
				int command = line [i] >> 12;
				switch (command)
				{
					// 0xA sets the position from two words: a 10-bit y here, then a 10-bit x and a
					// 4-bit size in the next word.
					case 0xA:
						y = line [i] & 0x3FF;
						x = line [i + 1] & 0x3FF;
						size = line [i + 1] >> 12;
						break;
					case 0xB:
						// Pushing i to 512 ends the loop after the step below.
						i = 512;
						break;
					case 0xC:
						// The low 12 bits pick a drawn shape: one of four asteroid types, the
						// saucer, or a character appended to textContent.
						switch((line[i]&0x0FFF))
						{
							case 0x8F3: // top asteroid
								game.AddAsteroid(x, y, 1, size, frameFactor);
								break;
							case 0x8FF: // top left asteroid
								game.AddAsteroid(x, y, 2, size, frameFactor);
								break;
							case 0x90D: // bottom left asteroid
								game.AddAsteroid(x, y, 3, size, frameFactor);
								break;
							case 0x91A: // bottom right asteroid
								game.AddAsteroid(x, y, 4, size, frameFactor);
								break;
							
							case 0x929: // saucer
								game.hasSaucer = true;
								// When hadSaucer is set, velocity is the normalized change from
								// the stored saucer position per elapsed frame; otherwise velocity
								// is zero and marked unknown.
								if (game.hadSaucer)
								{
									game.saucer.HasDirection = true;
									game.saucer.DX = Utility.normalizeX(x - game.saucer.X) / frameFactor;
									game.saucer.DY = Utility.normalizeY(y - game.saucer.Y) / frameFactor;
								}
								else
								{
									game.saucer.HasDirection = false;
									game.saucer.DX = 0;
									game.saucer.DY = 0;
								}
								game.saucer.X = x; game.saucer.Y = y; game.saucer.Size = size;
								break;

							case 0xA78:
								textContent += 'A'; break;
							case 0xA80:
								textContent += 'B'; break;
							case 0xA8D:
								textContent += 'C'; break;
							case 0xA93:
								textContent += 'D'; break;
							case 0xA9B:
								textContent += 'E'; break;
							case 0xAA3:
								textContent += 'F'; break;
							case 0xAAA:
								textContent += 'G'; break;
							case 0xAB3:
								textContent += 'H'; break;
							case 0xABA:
								textContent += 'I'; break;
							case 0xAC1:
								textContent += 'J'; break;
							case 0xAC7:
								textContent += 'K'; break;
							case 0xACD:
								textContent += 'L'; break;
							case 0xAD2:
								textContent += 'M'; break;
							case 0xAD8:
								textContent += 'N'; break;
							case 0xADD:
								textContent += '0'; break;
							case 0xAE3:
								textContent += 'P'; break;
							case 0xAEA:
								textContent += 'Q'; break;
							case 0xAF3:
								textContent += 'R'; break;
							case 0xAFB:
								textContent += 'S'; break;
							case 0xB02:
								textContent += 'T'; break;
							case 0xB08:
								textContent += 'U'; break;
							case 0xB0E:
								textContent += 'V'; break;
							case 0xB13:
								textContent += 'W'; break;
							case 0xB1A:
								textContent += 'X'; break;
							case 0xB1F:
								textContent += 'Y'; break;
							case 0xB26:
								textContent += 'Z'; break;
							case 0xB2C:
								textContent += ' '; break;
							case 0xB2E:
								textContent += '1'; break;
							case 0xB32:
								textContent += '2'; break;
							case 0xB3A:
								textContent += '3'; break;
							case 0xB41:
								textContent += '4'; break;
							case 0xB48:
								textContent += '5'; break;
							case 0xB4F:
								textContent += '6'; break;
							case 0xB56:
								textContent += '7'; break;
							case 0xB5B:
								textContent += '8'; break;
							case 0xB63:
								textContent += '9'; break;
						}
						break;
					case 0xD:
					case 0xE:
						// These commands return at once and skip the post-processing and score
						// adjustment at the end.
						return;
					case 0xF:
						break;
					default:
						// Any other command carries a vector over two words: 10-bit magnitudes
						// with bit 10 as the sign, and a brightness in the top four bits of the
						// second word.
						s = line [i] & 0x3FF;
						if ((line [i] & 0x400) != 0)
							s = -s;
						dx = line [i + 1] & 0x3FF;
						if ((line [i + 1] & 0x400) != 0)
							dx = -dx;
						brightness = line [i + 1] >> 12;
						// A zero-length vector at brightness 15 is a bullet at the current
						// position.
						if (dx == 0 && s == 0 && brightness == 15)
							game.AddBullet(x, y, frameFactor);
						// Two matching non-zero vectors form the ship. The first is stored, and
						// the difference between the two, normalized, is the rotation; for
						// example, the pairs (5, 3) and (2, −1) differ by (3, 4), so the length is
						// 5 and RX = 0.6, RY = 0.8.
						if (command == 6 && brightness == 12 && dx != 0 && s != 0)
						{
							switch (step)
							{
								case 0:
									shipOX = dx;
									shipOY = s;
									step++;
									break;
								case 1:
								{
									game.hasShip = true;
									game.shipDX = Utility.normalizeX(x - game.shipX) / frameFactor;
									game.shipDY = Utility.normalizeY(y - game.shipY) / frameFactor;
									game.shipX = x;
									game.shipY = y;
									float shipSize = (float)Math.Sqrt((shipOX - dx) * (shipOX - dx) + (shipOY - s) * (shipOY - s));
									game.shipRX = (shipOX - dx)/shipSize;
									game.shipRY = (shipOY - s)/shipSize;
									step++;
									break;
								}
							}
						}
						else if (step == 1)
							step = 0;
						break;
				}
				// Commands 0 to 0xA span two words, the others one.
				if (command <= 10)
					i++;
				if (command != 14)
					i++;
			}
			game.PostprocessStatus(frameFactor);
			if (currentState == State.RUNNING)
			{
				// The five drawn digits replace the part of the score below 100000. If that leaves
				// the result more than 50000 below the old score, 100000 is added: an old score of
				// 99990 with "00020" shown gives hi = 20, a gap of 99970, and a final score of
				// 100020.
				long hi = game.score / 100000 * 100000 + ReadScore % 100000;
				game.score = (game.score - hi) > 50000 ? hi + 100000 : hi;
			}
		}
	}
}
