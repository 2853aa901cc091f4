/*
 * Starts a grid node as worker or server, chosen from the command line, constructs a GridNode with
 * the optional second argument as its endpoint, then finalizes and exits with 0 on success or -1
 * on an exception. A "*" endpoint is first replaced by one heard from the network.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LucyGrid;

namespace LucyGridNode
{
    class Program
    {
        static void Main(string[] args)
        {
            // Worker mode needs "WORKER" plus a second argument; anything else, including no
            // arguments, runs as server.
            if (args.Length > 1 && args[0] == "WORKER") GridUtils.Mode = GridUtils.ActorType.WORKER; else GridUtils.Mode = GridUtils.ActorType.SERVER;

            int exitcode = 0;
            try
            {
                // Only a second argument of exactly "*" triggers discovery.
                if ("*".Equals(args.Skip(1).FirstOrDefault())) args = AttachToAny(args);
                new GridNode(GridUtils.Mode, args.Length>1?args[1]:null);
                GridUtils.NotifyLog("NODE,INFO", "GridNode end");
                
            }
            catch (Exception e)
            {
                GridUtils.NotifyLog("NODE,INFO", "Error executing gridnode: {0}", e);
                Console.Error.WriteLine(e.ToString());
                exitcode = -1;
            }
            finally
            {
                GridUtils.Finalize();
            }

            Environment.Exit(exitcode);
        }

        private static string[] AttachToAny(string[] args)
        {
            var wait = new ManualResetEvent(false);
            new GridComm().StartListener(null,
                (GridCommEvents ev, JObject o) =>
                {
                    if (ev == GridCommEvents.TEST_COMMUNICATION)
                    {
                        // Writing index 1 is in range because "*" was found there.
                        args[1] = o["Endpoint"].ToString();
                        wait.Set();
                    }
                }
            );
            // After 20 seconds without a message, args[1] stays "*" and goes to GridNode
            // unchanged.
            wait.WaitOne(20000);
            return args;
        }
    }
}
