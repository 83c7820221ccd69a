/*
 * Gives tests two ways to run the start: Game builds a Host inside the test process, and Machine
 * launches Example.dll as a separate dotnet process. Game switches the process's current directory
 * to a fresh temp folder, writes the config there if one is given, and sends Console output to a
 * buffer, all before the Host is made; Dispose puts the console and directory back at the end.
 * Machine writes its config into its own folder, feeds commands through standard input, and
 * gathers output lines into a locked list that WaitFor polls. Game changes the current directory,
 * Console.Out and static ZInput state for the whole process, which is why the assembly attribute
 * turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The start's world run in this process, in a folder of its own, keeping what it prints.
    public sealed class Game : IDisposable
    {
        public readonly Host Host;
        /// <summary>
        /// Everything printed while this Game lives builds up here: All returns all of it, and Run
        /// returns only the part after a mark.
        /// </summary>
        private readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Captured by the field initializer, before the constructor's SetOut, so Dispose can give
        /// the console back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        /// <summary>
        /// Read before the constructor changes directory, so it is the directory that was current
        /// before this Game.
        /// </summary>
        private readonly string _home = Directory.GetCurrentDirectory();
        /// <summary>
        /// Field initializers run before the constructor body, so this folder exists by the time it
        /// becomes the current directory.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("spyglass").FullName;

        public Game(string config = null, params string[] args)
        {
            // From here on, relative paths such as the config path below resolve inside this
            // Game's folder.
            Directory.SetCurrentDirectory(Folder);
            if (config != null)
            {
                Directory.CreateDirectory("BepInEx/config");
                // The file is on disk before the Host is constructed two lines down.
                File.WriteAllText("BepInEx/config/nick.valheim.spyglass.cfg", config);
            }
            // Redirected before the Host is built, so what it prints while loading is in All too;
            // the loading test looks for its "loaded" line there.
            Console.SetOut(_out);
            Host = new Host(Options.Parse(args));
        }

        /// <summary>
        /// An absolute path, so it stays valid after Dispose has moved the current directory back.
        /// </summary>
        public string ConfigFile => Path.Combine(Folder, "BepInEx/config/nick.valheim.spyglass.cfg");

        public string All => _out.ToString();

        // Runs the commands and gives what they printed.
        public string Run(params string[] lines)
        {
            // The buffer's length before these commands; the Substring below returns only their
            // output. For example, with 120 characters already printed and 30 printed by the
            // commands, Run returns those last 30.
            var from = _out.GetStringBuilder().Length;
            foreach (var line in lines)
            {
                Host.Run(line);
            }
            return _out.ToString().Substring(from);
        }

        /// <summary>
        /// Gives the last line that starts with start, with any trailing '\r' removed, or "" when
        /// none does. For "a 1\r\na 2\r\nb" and start "a" it gives "a 2".
        /// </summary>
        public static string Line(string printed, string start) =>
            printed.Split('\n').Select(l => l.TrimEnd('\r')).LastOrDefault(l => l.StartsWith(start)) ?? "";

        public void Dispose()
        {
            if (Host.Running)
            {
                Host.Quit();
            }
            // ZInput's members used here are static, so they outlive this Game and are handled
            // here before the next test makes a new one.
            foreach (var button in new[] { "Block", "Attack", "SecondaryAttack", "Run", "JoyRBumper", "JoyLBumper", "JoyBlock" })
            {
                ZInput.Let(button);
            }
            ZInput.EndFrame();
            ZInput.m_gamepadActive = false;
            // Comes before the console is restored, so anything printed during the reset still
            // lands in this Game's buffer.
            Engine.Reset();
            Console.SetOut(_console);
            // Restored last, so the Game's folder stays current for all of the teardown above.
            Directory.SetCurrentDirectory(_home);
        }
    }

    // The start run as a process of its own (a server or a player), fed commands as they are needed.
    public sealed class Machine : IDisposable
    {
        private readonly System.Diagnostics.Process _process;
        /// <summary>
        /// Filled by the OutputDataReceived handler on another thread; every read and write locks
        /// this list.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        public readonly string Folder = Directory.CreateTempSubdirectory("spyglass").FullName;

        /// <summary>
        /// The config goes into Folder, and the process starts with Folder as its working
        /// directory, so its relative BepInEx/config path finds that file.
        /// </summary>
        public Machine(string config, params string[] args)
        {
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "BepInEx/config"));
                File.WriteAllText(Path.Combine(Folder, "BepInEx/config/nick.valheim.spyglass.cfg"), config);
            }
            // Runs "dotnet Example.dll" from the test's output directory, with the given arguments
            // after the dll path.
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll") }.Concat(args))
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            _process = System.Diagnostics.Process.Start(start);
            // A null Data marks the end of the output stream and is not stored.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            // Lines are raised to the handler only once this asynchronous reading has begun.
            _process.BeginOutputReadLine();
        }

        public string ConfigFile => Path.Combine(Folder, "BepInEx/config/nick.valheim.spyglass.cfg");

        public string All { get { lock (_lines) return string.Join("\n", _lines); } }

        public void Send(params string[] lines)
        {
            foreach (var line in lines)
            {
                _process.StandardInput.WriteLine(line);
            }
            // Without the flush, the lines could sit in the writer's buffer and never reach the
            // process.
            _process.StandardInput.Flush();
        }

        // Waits until a line holding the text has been printed (after the first skip lines).
        public string WaitFor(string text, int skip = 0, int seconds = 60)
        {
            // Polls every 50 ms until the deadline. Lines before index skip are ignored: with
            // Count at 40 as the mark and skip 40, only lines from the 41st onward are searched.
            // The whole first matching line is returned.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (_lines)
                {
                    var found = _lines.Skip(skip).FirstOrDefault(l => l.Contains(text));
                    if (found != null) return found;
                }
                Thread.Sleep(50);
            }
            // The message carries everything printed so far, to show what came instead.
            throw new TimeoutException("\"" + text + "\" never came:\n" + All);
        }

        public int Count { get { lock (_lines) return _lines.Count; } }

        // Runs the commands, then a print, and gives the lines the print gave.
        public string Print(params string[] lines)
        {
            // The mark taken before sending: waiting and the result both begin after it, so
            // earlier output is ignored.
            var from = Count;
            Send(lines);
            Send("print");
            // Returns once a line holding "shared magnification" has arrived after the mark.
            WaitFor("shared magnification", from);
            // Everything after the mark, including what the commands themselves printed before the
            // print, as far as it has arrived.
            lock (_lines) return string.Join("\n", _lines.Skip(from));
        }

        public void Dispose()
        {
            // An InvalidOperationException from Kill is swallowed so _process is still disposed;
            // Kill(true) stops the process's descendants too.
            try { _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
