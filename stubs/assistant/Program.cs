// Stand-in for the desktop AI assistant "WorkBuddy", which these machines lack. It lists the
// skills in its profile (~/.workbuddy/skills) and, for each stdio connector in ~/.workbuddy/mcp.json,
// starts it, initializes it and lists its tools, the way the real assistant would on start-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WorkBuddyStandIn
{
    internal static class Program
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private const int ReplyTimeoutMs = 30000;

        private static int Main(string[] args)
        {
            Console.OutputEncoding = Utf8;
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".workbuddy");
            ListSkills(Path.Combine(profile, "skills"));

            var configPath = Path.Combine(profile, "mcp.json");
            if (!File.Exists(configPath))
            {
                Console.WriteLine("no MCP config");
                return 0;
            }
            Dictionary<string, object> config;
            try
            {
                config = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath, Utf8));
            }
            catch (Exception error)
            {
                Console.WriteLine("cannot read " + configPath + ": " + error.Message);
                return 1;
            }
            object value;
            var servers = config != null && config.TryGetValue("mcpServers", out value) ? value as Dictionary<string, object> : null;
            if (servers == null)
            {
                Console.WriteLine("no mcpServers in " + configPath);
                return 0;
            }

            int exitCode = 0;
            foreach (var pair in servers)
            {
                var entry = pair.Value as Dictionary<string, object>;
                if (entry == null || Text(entry, "type") != "stdio") continue;
                if (entry.TryGetValue("disabled", out value) && true.Equals(value))
                {
                    Console.WriteLine("connector " + pair.Key + ": disabled");
                    continue;
                }
                try
                {
                    Connect(pair.Key, entry);
                }
                catch (Exception error)
                {
                    Console.WriteLine("connector " + pair.Key + " failed: " + error.Message);
                    exitCode = 1;
                }
            }
            return exitCode;
        }

        private static void ListSkills(string skills)
        {
            Directory.CreateDirectory(skills);
            foreach (var dir in Directory.GetDirectories(skills).OrderBy(d => d, StringComparer.Ordinal))
            {
                Console.WriteLine("skill: " + Path.GetFileName(dir));
                var skillFile = Path.Combine(dir, "SKILL.md");
                if (!File.Exists(skillFile)) continue;
                foreach (var line in File.ReadAllLines(skillFile, Utf8))
                {
                    if (line.Trim().StartsWith("version:"))
                    {
                        Console.WriteLine("  " + line.Trim());
                        break;
                    }
                }
            }
        }

        private static string Text(Dictionary<string, object> d, string key)
        {
            object value;
            return d.TryGetValue(key, out value) ? value as string ?? "" : "";
        }

        // Quotes an argument the way the Windows command-line parser reads it back.
        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            var quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }

        private static void Connect(string name, Dictionary<string, object> entry)
        {
            var command = Text(entry, "command");
            if (command == "") throw new Exception("no command");
            object value;
            var args = new List<string>();
            if (entry.TryGetValue("args", out value) && value is IEnumerable && !(value is string))
                foreach (var arg in (IEnumerable)value) args.Add(Convert.ToString(arg));

            // Under Mono a managed .exe given as FileName is started with mono already.
            var info = new ProcessStartInfo(command, string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Utf8
            };
            using (var process = Process.Start(info))
            {
                var input = new StreamWriter(process.StandardInput.BaseStream, Utf8) { AutoFlush = true, NewLine = "\n" };
                var output = process.StandardOutput;
                try
                {
                    Send(input, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"clientInfo\":{\"name\":\"WorkBuddy stand-in\",\"version\":\"0.1\"},\"capabilities\":{}}}");
                    Result(Receive(output, process), "initialize");
                    Send(input, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
                    Send(input, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}");
                    var result = Result(Receive(output, process), "tools/list");
                    var tools = result.TryGetValue("tools", out value) && value is IEnumerable ? ((IEnumerable)value).Cast<object>().ToList() : new List<object>();
                    Console.WriteLine("connector " + name + ": " + tools.Count + " tools");
                    foreach (var tool in tools)
                    {
                        var d = tool as Dictionary<string, object>;
                        Console.WriteLine("  " + (d == null ? "?" : Text(d, "name")));
                    }
                }
                finally
                {
                    try { input.Close(); } catch (IOException) { }
                    if (!process.WaitForExit(10000))
                    {
                        Console.WriteLine("connector " + name + " did not exit within 10 s; stopping it");
                        try { process.Kill(); } catch (InvalidOperationException) { }
                    }
                }
            }
        }

        private static void Send(StreamWriter input, string line)
        {
            input.WriteLine(line);
        }

        private static string Receive(StreamReader output, Process process)
        {
            var read = output.ReadLineAsync();
            if (!read.Wait(ReplyTimeoutMs)) throw new Exception("no reply within " + ReplyTimeoutMs / 1000 + " s");
            if (read.Result == null)
            {
                process.WaitForExit(2000);
                throw new Exception("connector closed its output" + (process.HasExited ? " (exit code " + process.ExitCode + ")" : ""));
            }
            return read.Result;
        }

        private static Dictionary<string, object> Result(string line, string method)
        {
            Dictionary<string, object> reply;
            try
            {
                reply = Json.Deserialize<Dictionary<string, object>>(line);
            }
            catch (Exception)
            {
                throw new Exception(method + ": reply is not JSON: " + line);
            }
            object value;
            if (reply != null && reply.TryGetValue("error", out value) && value != null)
                throw new Exception(method + ": error " + Json.Serialize(value));
            if (reply == null || !reply.TryGetValue("result", out value) || !(value is Dictionary<string, object>))
                throw new Exception(method + ": reply has no result: " + line);
            return (Dictionary<string, object>)value;
        }
    }
}
