// Working replacement of Elralix.Admin, written from its callers: admin commands "<channel> <verb> <args>"
// queued for the server's frame, and a command file in the config folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace Elralix.Admin
{
    /// <summary>One command line: the verb (first word, lower case) and the words after it.</summary>
    public sealed class AdminCommand
    {
        private AdminCommand(string line, string verb, IReadOnlyList<string> args)
        {
            Line = line;
            Verb = verb;
            Args = args;
            Argument = string.Join(" ", args);
        }

        public string Line { get; }
        public string Verb { get; }
        public IReadOnlyList<string> Args { get; }
        public string Argument { get; }

        public static AdminCommand Parse(string line)
        {
            string[] words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return new AdminCommand(line ?? "", words.Length > 0 ? words[0].ToLowerInvariant() : "", words.Skip(1).ToArray());
        }
    }

    public static class AdminProtocol
    {
        private const int LogCap = 200;

        public static string Unknown(string verb, IEnumerable<string> verbs) =>
            (string.IsNullOrEmpty(verb) ? "нет команды" : "неизвестная команда «" + ForLog(verb) + "»")
            + "; команды: " + string.Join(", ", verbs ?? Enumerable.Empty<string>());

        /// <summary>One log line: control characters become spaces, longer text is cut at 200 characters.</summary>
        public static string ForLog(string line)
        {
            if (line == null) return "";
            var text = new StringBuilder(Math.Min(line.Length, LogCap + 1));
            foreach (char c in line)
            {
                if (text.Length == LogCap) return text.Append('…').ToString();
                text.Append(char.IsControl(c) ? ' ' : c);
            }
            return text.ToString();
        }
    }

    public static class AdminChannel
    {
        private const double FileCheckSeconds = 1.0;

        private sealed class Channel
        {
            public string Name;
            public Func<string, string, string, string> Handler;
            public ManualLogSource Log;
        }

        private sealed class Pending
        {
            public Channel Channel;
            public string Line, Admin, AdminId;
            public Action<string> Reply;
        }

        private static readonly Dictionary<string, Channel> Channels = new Dictionary<string, Channel>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<Pending> Queue = new Queue<Pending>();
        private static readonly Dictionary<string, double> FileChecked = new Dictionary<string, double>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Makes "&lt;channel&gt; &lt;verb&gt; &lt;args&gt;" reachable; the handler gets the line without the
        /// channel, the admin's name and id, and returns the reply (the handler names its verbs
        /// itself, through AdminProtocol.Unknown). A second Register of a channel replaces the first.
        /// </summary>
        public static bool Register(string channel, string[] verbs, Func<string, string, string, string> handler, ManualLogSource log)
        {
            if (string.IsNullOrWhiteSpace(channel) || handler == null) return false;
            lock (Channels)
                Channels[channel.Trim()] = new Channel { Name = channel.Trim(), Handler = handler, Log = log };
            return true;
        }

        /// <summary>
        /// Host hook (the chat, console or RCON of the server's admin): queues "&lt;channel&gt; &lt;verb&gt;
        /// &lt;args&gt;" for the next Tick, which passes the handler's reply to <paramref name="reply"/>.
        /// Returns null when queued, or the error text (also passed to reply) for an unknown channel.
        /// </summary>
        public static string Submit(string commandLine, string admin, string adminId = "", Action<string> reply = null)
        {
            string line = (commandLine ?? "").Trim();
            int space = line.IndexOfAny(new[] { ' ', '\t' });
            string name = space < 0 ? line : line.Substring(0, space);
            Channel channel;
            lock (Channels)
            {
                if (!Channels.TryGetValue(name, out channel))
                {
                    string error = "неизвестный канал «" + AdminProtocol.ForLog(name) + "»; каналы: " + string.Join(", ", Channels.Keys.OrderBy(k => k));
                    reply?.Invoke(error);
                    return error;
                }
            }
            lock (Queue)
                Queue.Enqueue(new Pending { Channel = channel, Line = space < 0 ? "" : line.Substring(space + 1).Trim(), Admin = admin ?? "", AdminId = adminId ?? "", Reply = reply });
            return null;
        }

        /// <summary>Runs every queued command (called by the plugin each server frame).</summary>
        public static void Tick()
        {
            while (true)
            {
                Pending next;
                lock (Queue)
                {
                    if (Queue.Count == 0) return;
                    next = Queue.Dequeue();
                }
                var channel = next.Channel;
                channel.Log?.LogInfo(channel.Name + ": " + next.Admin + ": " + AdminProtocol.ForLog(next.Line));
                string answer = Run(channel.Handler, next.Line, next.Admin, next.AdminId, channel.Log);
                channel.Log?.LogInfo(channel.Name + " → " + next.Admin + ": " + AdminProtocol.ForLog(answer));
                next.Reply?.Invoke(answer);
            }
        }

        /// <summary>Path of the command file CheckFile polls: "&lt;guid&gt;.commands.txt" in Paths.ConfigPath.</summary>
        public static string CommandFile(string guid) => Path.Combine(Paths.ConfigPath, guid + ".commands.txt");

        /// <summary>Path of the reply file CheckFile writes: "&lt;guid&gt;.replies.txt" in Paths.ConfigPath.</summary>
        public static string ReplyFile(string guid) => Path.Combine(Paths.ConfigPath, guid + ".replies.txt");

        /// <summary>
        /// At most once a second of real time: takes the lines of the guid's command file (the file
        /// is removed), runs each non-empty line that is not a # comment through the handler as
        /// admin "file", and writes the lines with their replies to the reply file.
        /// </summary>
        public static void CheckFile(string guid, string title, Func<string, string, string, string> handler)
        {
            double now = Clock.Elapsed.TotalSeconds;
            lock (FileChecked)
            {
                if (FileChecked.TryGetValue(guid, out double last) && now - last < FileCheckSeconds) return;
                FileChecked[guid] = now;
            }
            string path = CommandFile(guid);
            if (!File.Exists(path)) return;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path, Encoding.UTF8);
                File.Delete(path);
            }
            catch (IOException) { return; }
            var log = FindLog(handler);
            var replies = new StringBuilder();
            replies.Append("# ").Append(title).Append(", ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                log?.LogInfo(title + ": file: " + AdminProtocol.ForLog(line));
                replies.Append("> ").Append(line).Append('\n').Append(Run(handler, line, "file", "", log)).Append("\n\n");
            }
            File.WriteAllText(ReplyFile(guid), replies.ToString(), new UTF8Encoding(false));
        }

        private static string Run(Func<string, string, string, string> handler, string line, string admin, string adminId, ManualLogSource log)
        {
            try { return handler(line, admin, adminId) ?? ""; }
            catch (Exception e)
            {
                log?.LogError("admin: «" + AdminProtocol.ForLog(line) + "»: " + e);
                return "ошибка: " + e.Message;
            }
        }

        private static ManualLogSource FindLog(Func<string, string, string, string> handler)
        {
            lock (Channels)
                foreach (var channel in Channels.Values)
                    if (channel.Handler.Equals(handler)) return channel.Log;
            return null;
        }
    }
}
