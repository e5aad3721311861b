// Replacement for the maker's REST TM server, which can't be had: a small HTTP server on 127.0.0.1 that keeps
// memories (translation units and terms) in memory and answers the plug-in's requests:
//   GET  /tm/<mem>/info[.json|.xml]           the find, save and struct URLs
//   GET  /tm/<mem>/struct/<fmt>               languages, properties column and store, password option
//   GET  /tm/<mem>/<cmd>/<fmt>?query=...      cmd: exact, fuzzy, concSrc, concTra, all, glosSrc
//   POST /tm/<mem>/save/<fmt>                 src, tra, author, context, note, props.<k>
//   GET  /create?mem=<mem>&src=<l>&tra=<l>    the creation service ("created <mem>")
//   GET  /list                                the list service (one memory a line)
// <fmt> is line, json, xml (envelope around TMX), etmx or tmx. A memory with a password wants pwd=<password>.
// A memory with an allowance of queries counts its finds down and says in its replies how many remain.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace RestTmServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        public readonly Dictionary<string, Memory> Memories = new Dictionary<string, Memory>(StringComparer.OrdinalIgnoreCase);

        public Server(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public int Port { get; private set; }

        public Memory Create(string name, string src, string tra, string password = null, int? queries = null)
        {
            lock (Memories) return Memories[name] = new Memory { Name = name, SrcLang = src, TraLang = tra, Password = password, Remaining = queries };
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception e)
                {
                    try { Reply(context, 500, "text/plain", "! " + e.Message); }
                    catch (Exception) { } // the client is gone
                }
            }
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
            string path = request.Url.AbsolutePath;
            Memory memory;

            if (path == "/list")
            {
                lock (Memories) Reply(context, 200, Replies.ContentType("line"), string.Concat(Memories.Keys.Select(k => k + "\n")));
                return;
            }
            if (path == "/create")
            {
                string name = query["mem"];
                lock (Memories)
                    if (string.IsNullOrEmpty(name) || Memories.ContainsKey(name))
                    {
                        Reply(context, 200, Replies.ContentType("line"), Replies.Error("line", "Memory " + name + " cannot be created"));
                        return;
                    }
                Create(name, query["src"] ?? "en", query["tra"] ?? "fr", query["password"]);
                Reply(context, 200, Replies.ContentType("line"), "created " + name + "\n");
                return;
            }

            Match m = Regex.Match(path, @"^/tm/([^/]+)/(?:info(?:\.(\w+))?|(\w+)/(\w+))$");
            if (!m.Success)
            {
                Reply(context, 404, "text/plain", "! no such service " + path);
                return;
            }
            string fmt = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Success ? m.Groups[4].Value : "line";
            string memoryName = Uri.UnescapeDataString(m.Groups[1].Value);
            lock (Memories) Memories.TryGetValue(memoryName, out memory);
            if (memory == null)
            {
                Reply(context, 200, Replies.ContentType(fmt), Replies.Error(fmt, "Memory " + memoryName + " does not exist"));
                return;
            }
            string prefix = "/tm/" + Uri.EscapeDataString(memory.Name);
            string cmd = m.Groups[3].Value;

            if (!m.Groups[3].Success)
                Reply(context, 200, Replies.ContentType(fmt), Replies.Info(fmt, prefix));
            else if (cmd == "struct")
                Reply(context, 200, Replies.ContentType(fmt), Replies.Structure(fmt, memory));
            else if (cmd == "save")
            {
                NameValueCollection form;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                if (memory.Password != null && form["pwd"] != memory.Password)
                    Reply(context, 200, Replies.ContentType("line"), "! Unauthorized: wrong password for memory " + memory.Name + "\n");
                else if (string.IsNullOrEmpty(form["src"]) || form["tra"] == null)
                    Reply(context, 200, Replies.ContentType("line"), "! Missing src or tra\n");
                else
                {
                    var unit = new Unit { Src = form["src"], Tra = form["tra"], Author = form["author"], Context = form["context"] ?? "", Note = form["note"] };
                    foreach (string key in form.AllKeys.Where(k => k != null && k.StartsWith("props.")))
                        unit.Props[key.Substring(6)] = form[key];
                    string done;
                    lock (memory) done = memory.Save(unit);
                    Reply(context, 200, Replies.ContentType("line"), "; " + done + "\nok\n");
                }
            }
            else if (memory.Password != null && query["pwd"] != memory.Password)
                Reply(context, 401, Replies.ContentType(fmt), Replies.Error(fmt, "Unauthorized: wrong password for memory " + memory.Name));
            else
            {
                List<Unit> found;
                lock (memory) found = memory.Find(cmd, query["query"] ?? "", query["view"], query["score"] == "1.0");
                Reply(context, 200, Replies.ContentType(fmt), Replies.Results(fmt, memory, found, cmd == "glosSrc"));
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>RestTmServer [port] [memory[:src:tra[:password[:queries]]] ...]; the port defaults to TM_SERVER_PORT, else 8090.
        /// An empty password is none; queries is the memory's allowance of finds.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(Environment.GetEnvironmentVariable("TM_SERVER_PORT") ?? "8090");
            using (var server = new Server(port))
            {
                foreach (string spec in args.Skip(1))
                {
                    string[] parts = spec.Split(':');
                    server.Create(parts[0], parts.Length > 1 ? parts[1] : "en", parts.Length > 2 ? parts[2] : "fr",
                        parts.Length > 3 && parts[3] != "" ? parts[3] : null, parts.Length > 4 ? int.Parse(parts[4]) : (int?)null);
                }
                Console.WriteLine("REST TM server listening on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
