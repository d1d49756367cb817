using System;
using PlayerLogic;

namespace PlayAsteroids
{
    public class Program : FeedbackTarget
    {
        bool stop;
        
        #region FeedbackTarget Member

        public void UpdateView(GameStatus game)
        {            
        }

        /// <summary>
        /// Write-only, used as a callback to report each hyperspace jump on the console.
        /// </summary>
        public string HyperSpaceReason { set { Console.WriteLine("Hyperspace jump: {0}", value); } }


        public void AcknowledgeExit()
        {
            // Called by the worker when the game ends; this releases the polling loop at the end
            // of Main.
            stop = true;
        }

        public void DrawDebugLine(double x1, double y1, double x2, double y2)
        {
        }
        #endregion

        static void Main(string[] args)
        {
            Console.WriteLine("\nPlayAsteroids, c't-Wettbewerbsbeitrag von Jan Mustermann");
            // Without any argument only the usage text is shown and nothing connects.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: PlayAsteroids [options] [Server-ip]");
                Console.WriteLine("\nOptions: --behaviour [engine]");
                Console.WriteLine("         --time [minutes]");
                Console.WriteLine("         --loop");
                return;
            }

            bool loop = false;
            string behaviourName = "Alpha";
            int timelimit = 0;
            string serverip = "127.0.0.1";
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--loop":
                        loop = true;
                        break;
                    case "--behaviour":
                        // A trailing --behaviour or --time with no value is ignored and the
                        // default stays.
                        if (i + 1 < args.Length)
                            behaviourName = args[++i];
                        break;
                    case "--time":
                        if (i + 1 < args.Length)
                        {
                            int t;
                            // A value that fails to parse leaves timelimit at 0; otherwise minutes
                            // are scaled by 3600, so "--time 5" gives 18000 for FrameLimit.
                            if (Int32.TryParse(args[++i], out t))
                                timelimit = t * 60 * 60;
                        }
                        break;
                    // Any other argument is taken as the server address; if several are given, the
                    // last one wins.
                    default:
                        serverip = args[i];
                        break;
                }
            }

            // there should be only one Player Object
            var player = new Program();

            // Create an Instance of the Behaviourmanager
            var bh = new BehaviourManager();

            // we have to perform communication with the gameserver in a background thread
            // so we don't loose time in our visulization thread
            PlayerWorker pw = new PlayerWorker(player);
            System.Threading.Thread comthread = new System.Threading.Thread(new System.Threading.ThreadStart(pw.Run));
            comthread.Start();

            Console.WriteLine("connecting...");
            // connect to the gameserver the default port is 1979
            pw.Connect(serverip, 1979);            

            // set some variables before we switch to an behaviour
            pw.FrameLimit = timelimit;
            // FrameLimit and Loop are set before the behaviour, so the behaviour starts with its
            // limits already in place.
            pw.Loop = loop;

            // create an instance of the behaviour and tell our worker
            pw.PlayerBehaviour = bh.CreateBehaviour(behaviourName);

            // here we run until the player terminates the game
            while ( !player.stop)
            {                
                // Polls the flag once a second, so exit can lag the game's end by up to a second.
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
