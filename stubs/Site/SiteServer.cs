// Stand-in for the game's web site: serves the files the game downloads from www/ and answers the score service
// (App_CMS/services/Game.asmx) that MainPage posts to, keeping scores and plays in text files in a data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Site
{
    public class SiteServer : IDisposable
    {
        private const string Service = "App_CMS/services/Game.asmx/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _scoresFile;
        private readonly string _playsFile;
        private readonly string _root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "www"));
        private readonly object _lock = new object();
        private Thread _loop;

        /// <summary>A site on a loopback address such as "http://localhost:8642/", keeping its records in dataFolder.</summary>
        public SiteServer(string address, string dataFolder)
        {
            Uri uri = new Uri(address);
            if (!uri.IsLoopback) throw new ArgumentException("The site only listens on a loopback address.", nameof(address));
            Directory.CreateDirectory(dataFolder);
            _scoresFile = Path.Combine(dataFolder, "scores.txt");
            _playsFile = Path.Combine(dataFolder, "plays.txt");
            _listener.Prefixes.Add(address.EndsWith("/") ? address : address + "/");
        }

        public void Start()
        {
            _listener.Start();
            _loop = new Thread(Serve) { IsBackground = true, Name = "site" };
            _loop.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
            _loop?.Join(1000);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                if (context.Request.HttpMethod == "POST" && path.StartsWith(Service, StringComparison.OrdinalIgnoreCase))
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    string answer = Call(path.Substring(Service.Length), ParseForm(body));
                    if (answer == null) response.StatusCode = 404;
                    else Send(response, "text/xml", Encoding.UTF8.GetBytes(answer));
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    string file = FindFile(path);
                    if (file == null) response.StatusCode = 404;
                    else Send(response, ContentType(file), File.ReadAllBytes(file));
                }
                else response.StatusCode = 404;
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            try
            {
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
            }
        }

        private static void Send(HttpListenerResponse response, string contentType, byte[] data)
        {
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>The file under www/ for a request path; null when it is missing or would leave www/.</summary>
        private string FindFile(string path)
        {
            string[] parts = path.Split('/', '\\');
            if (parts.Any(p => p == "..")) return null;
            string file = Path.GetFullPath(Path.Combine(_root, Path.Combine(parts)));
            if (!file.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return null;
            return File.Exists(file) ? file : null;
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".mp3": return "audio/mpeg";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Form fields as the game writes them: "key=value&amp;..." with nothing encoded.</summary>
        private static Dictionary<string, string> ParseForm(string body)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string part in body.Split('&'))
            {
                if (part.Length == 0) continue;
                int at = part.IndexOf('=');
                if (at < 0) fields[part] = "";
                else fields[part.Substring(0, at)] = part.Substring(at + 1);
            }
            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            return fields.TryGetValue(name, out string value) ? value : "";
        }

        /// <summary>The answer of a service method; null when there is no such method.</summary>
        private string Call(string method, Dictionary<string, string> fields)
        {
            switch (method)
            {
                case "FetchHighscores":
                    return Highscores(int.TryParse(Field(fields, "level"), out int level) ? level : -1);
                case "RegisterHighscore":
                    RegisterHighscore(fields);
                    return Highscores(-1);
                case "RegisterGamePlay":
                    lock (_lock)
                    {
                        File.AppendAllText(_playsFile, Line(Now(), Field(fields, "username"), Field(fields, "instanceID")));
                    }
                    return new XElement("ok").ToString();
                default:
                    return null;
            }
        }

        private void RegisterHighscore(Dictionary<string, string> fields)
        {
            string username = Field(fields, "username");
            if (!int.TryParse(Field(fields, "score"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int score)) return;
            if (!int.TryParse(Field(fields, "key"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int key)) return;
            if (!int.TryParse(Field(fields, "level"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)) return;
            if (score <= 0 || username.Length == 0 || key != unchecked((score * (username.Length * 5)) >> 3)) return;
            lock (_lock)
            {
                File.AppendAllText(_scoresFile, Line(Now(), username, score.ToString(CultureInfo.InvariantCulture), level.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>The ten best stored scores, best first, of one map or of all (-1), as MainPage.EndGetHighscores reads them.</summary>
        private string Highscores(int level)
        {
            List<string[]> records = new List<string[]>();
            lock (_lock)
            {
                if (File.Exists(_scoresFile))
                {
                    records.AddRange(File.ReadAllLines(_scoresFile).Select(l => l.Split('\t')).Where(r => r.Length == 4));
                }
            }
            IEnumerable<XElement> scores = records
                .Select(r => new { Date = r[0], User = r[1], Score = int.Parse(r[2], CultureInfo.InvariantCulture), Level = int.Parse(r[3], CultureInfo.InvariantCulture) })
                .Where(r => level == -1 || r.Level == level)
                .OrderByDescending(r => r.Score)
                .Take(10)
                .Select(r => new XElement("s", new XAttribute("user", r.User), new XAttribute("date", r.Date), new XAttribute("score", r.Score), new XAttribute("level", r.Level)));
            return new XElement("scores", scores).ToString(SaveOptions.DisableFormatting);
        }

        private static string Now()
        {
            return DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
        }

        /// <summary>One tab-separated record; tabs and line breaks in the values become spaces.</summary>
        private static string Line(params string[] values)
        {
            return string.Join("\t", values.Select(v => v.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))) + "\n";
        }
    }
}
