using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LucyGrid
{
    public enum GridCommEvents { TEST_COMMUNICATION }

    public static class GridUtils
    {
        public enum ActorType { SERVER, WORKER }

        public static ActorType Mode;

        public static void NotifyLog(string tags, string format, params object[] args)
        {
            Console.WriteLine("{0} [{1}] {2}", Mode, tags, string.Format(format, args));
        }

        public static void Finalize()
        {
            Console.Out.Flush();
        }
    }

    public class GridComm
    {
        // Where servers announce themselves and "*" workers listen.
        public static string Discovery = Environment.GetEnvironmentVariable("LUCYGRID_DISCOVERY") ?? "127.0.0.1:7070";

        UdpClient udp;

        public GridComm StartListener(string endpoint, Action<GridCommEvents, JObject> onMessage)
        {
            // A null endpoint falls back to the discovery address.
            udp = new UdpClient(IPEndPoint.Parse(endpoint ?? Discovery));
            ThreadPool.QueueUserWorkItem(_ =>
            {
                IPEndPoint from = null;
                while (true)
                {
                    var o = JObject.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
                    // Stamps the sender's address onto the message so the callback knows where to
                    // reply.
                    o["Endpoint"] = from.ToString();
                    onMessage(o["Event"].ToObject<GridCommEvents>(), o);
                }
            });
            return this;
        }

        // Sent from the listening socket, so the receiver can answer.
        public void Send(string endpoint, GridCommEvents ev)
        {
            udp.Send(Encoding.UTF8.GetBytes(new JObject { ["Event"] = ev.ToString() }.ToString()), IPEndPoint.Parse(endpoint));
        }
    }

    public class GridNode
    {
        // A server runs until the process stops, a worker until its server stops answering.
        public GridNode(GridUtils.ActorType mode, string endpoint)
        {
            bool server = mode == GridUtils.ActorType.SERVER;
            var answered = new AutoResetEvent(false);
            var workers = new HashSet<string>();
            var comm = new GridComm();
            comm.StartListener(server ? endpoint ?? "0.0.0.0:7071" : "0.0.0.0:0", (ev, o) =>
            {
                string from = (string)o["Endpoint"];
                // Every incoming message signals the event, but only the worker waits on it.
                answered.Set();
                if (!server) return;
                comm.Send(from, ev);
                if (workers.Add(from)) GridUtils.NotifyLog("NODE,INFO", "Worker {0} attached", from);
            });
            while (true)
            {
                // For a worker, the constructor's endpoint is the server's address.
                comm.Send(server ? GridComm.Discovery : endpoint, GridCommEvents.TEST_COMMUNICATION);
                // Waits up to 3000 ms for any reply; a server never leaves this loop, so only
                // workers reach the log below.
                if (!server && !answered.WaitOne(3000)) break;
                Thread.Sleep(1000);
            }
            GridUtils.NotifyLog("NODE,INFO", "Server {0} not answering", endpoint);
        }
    }
}
