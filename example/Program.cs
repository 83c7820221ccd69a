/*
 * Turns the command-line arguments into an Options, builds a Host from them, and then feeds the
 * host console lines as commands until the host stops running or input ends. A player process runs
 * each line as soon as it is read, so the world moves only when a command moves it. A server
 * process reads the console on a background thread into a blocking queue. Between drained batches
 * of commands it advances the host one frame at a time. Host.Quit runs last on both paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Example
{
    public sealed class Options
    {
        public bool Server;
        public bool Connect;
        public int Port;
        public string Id = "player";
        public List<string> Admins = new List<string>();
        public bool Vanilla;

        /// <summary>
        /// Each flag that takes a value consumes the following argument through i++. For example,
        /// "--server 2456 --admins a,,b" gives Server true, Port 2456 and Admins [a, b]. A value
        /// flag that comes last reads "", so a trailing --server or --connect makes int.Parse
        /// throw, and a trailing --id sets Id to "". Any unrecognised argument throws
        /// ArgumentException.
        /// </summary>
        public static Options Parse(string[] args)
        {
            var options = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                var next = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--server": options.Server = true; options.Port = int.Parse(next); i++; break;
                    case "--connect": options.Connect = true; options.Port = int.Parse(next); i++; break;
                    case "--id": options.Id = next; i++; break;
                    // Repeated --admins flags append to the list, and the empty pieces between
                    // commas are dropped.
                    case "--admins": options.Admins.AddRange(next.Split(',', StringSplitOptions.RemoveEmptyEntries)); i++; break;
                    case "--vanilla": options.Vanilla = true; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return options;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(Options.Parse(args));
            if (!host.Options.Server)
            {
                // A player acts only when told: each line runs as it arrives.
                string line;
                while (host.Running && (line = Console.ReadLine()) != null)
                {
                    host.Run(line);
                }
                host.Quit();
                return;
            }

            // A dedicated server runs its frames by itself and takes commands between them.
            var lines = new BlockingCollection<string>();
            // The thread is a background thread, so a ReadLine still blocked on it does not keep
            // the process alive after Main returns.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                // Without this, IsCompleted never turns true, and the loop below would only end
                // when the host stops.
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            // The loop also ends once input is closed and every queued line has been taken. While
            // input stays open with nothing queued, frames keep running one at a time.
            while (host.Running && !lines.IsCompleted)
            {
                while (host.Running && lines.TryTake(out var line))
                {
                    host.Run(line);
                }
                if (host.Running)
                {
                    host.Frames(1);
                }
            }
            host.Quit();
        }
    }
}
