// Stand-in for the Silverlight runtime: the parts the plug-in itself provides (the UI thread's dispatcher and frame
// clock, the host's address and settings, downloads, the browser window, isolated storage, input and focus).
// stubs/Host drives them: it sets the package folder and address, delivers input and moves the clock.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace System.Windows.Threading
{
    /// <summary>The plug-in's one UI thread: a queue of actions and a clock that moves a frame at a time.</summary>
    public class Dispatcher
    {
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly List<(Task task, Action done)> _requests = new List<(Task, Action)>();
        private List<Action> _nextFrame = new List<Action>();

        internal static Dispatcher Current { get; } = new Dispatcher();

        /// <summary>Milliseconds of plug-in time since start.</summary>
        internal double Now { get; private set; }

        /// <summary>Raised on each frame, before the queue runs (storyboards tick here).</summary>
        internal event Action Frame;

        public void BeginInvoke(Action a)
        {
            _queue.Enqueue(a);
        }

        /// <summary>Runs the action on the UI thread once the request has finished, at the next frame.</summary>
        internal void AfterRequest(Task request, Action done)
        {
            _requests.Add((request, done));
        }

        internal void AtNextFrame(Action a)
        {
            _nextFrame.Add(a);
        }

        /// <summary>Runs the queued actions, reporting what they throw as the plug-in does.</summary>
        internal void Pump()
        {
            while (_queue.Count > 0) Invoke(_queue.Dequeue());
        }

        /// <summary>One frame: finished requests come back, the clock moves, storyboards tick, the queue runs.</summary>
        internal void RunFrame(int framesPerSecond)
        {
            Task.WaitAll(_requests.Select(r => r.task).ToArray());
            foreach (var request in _requests.ToList())
            {
                _requests.Remove(request);
                BeginInvoke(request.done);
            }
            Now += 1000.0 / framesPerSecond;
            List<Action> due = _nextFrame;
            _nextFrame = new List<Action>();
            due.ForEach(BeginInvoke);
            Invoke(() => Frame?.Invoke());
            Pump();
        }

        /// <summary>An exception that escapes goes to Application.UnhandledException; unhandled there, it stops the plug-in.</summary>
        internal void Invoke(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                if (Application.Current == null || !Application.Current.RaiseUnhandledException(ex)) throw;
            }
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        /// <summary>Absolute address of the package (the .xap) on the site.</summary>
        internal static Uri PackageSource { get; set; }

        /// <summary>Folder holding the package's files: relative files and "/Assembly;component/" resources.</summary>
        internal static string PackageFolder { get; set; } = AppContext.BaseDirectory;

        public Settings Settings { get; } = new Settings();

        public Uri Source
        {
            get { return PackageSource; }
        }
    }

    public class Settings
    {
        public int MaxFrameRate { get; set; } = 60;
    }

    /// <summary>Fetches files for the plug-in: package resources from the package folder, the rest from the site.</summary>
    internal static class Downloads
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly Dictionary<Uri, Task<byte[]>> Cache = new Dictionary<Uri, Task<byte[]>>();

        internal static Uri Resolve(Uri uri)
        {
            if (uri.IsAbsoluteUri) return uri;
            string path = uri.OriginalString;
            int component = path.IndexOf(";component/");
            if (component >= 0) return new Uri(Path.Combine(SilverlightHost.PackageFolder, path.Substring(component + 11)));
            return new Uri(SilverlightHost.PackageSource, path);
        }

        /// <summary>Hands the file's bytes (null when it can't be had) to done, on the UI thread.</summary>
        internal static void Fetch(Uri uri, Action<byte[]> done)
        {
            Uri address = Resolve(uri);
            if (!Cache.TryGetValue(address, out Task<byte[]> bytes))
            {
                bytes = address.IsFile ? Task.FromResult(File.Exists(address.LocalPath) ? File.ReadAllBytes(address.LocalPath) : null) : Get(address);
                Cache[address] = bytes;
            }
            if (address.IsFile) Dispatcher.Current.BeginInvoke(() => done(bytes.Result));
            else Dispatcher.Current.AfterRequest(bytes, () => done(bytes.Result));
        }

        private static async Task<byte[]> Get(Uri address)
        {
            try
            {
                return await Http.GetByteArrayAsync(address);
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }

        /// <summary>Posts form fields, each written as "key=value&amp;"; the body of the answer goes to done on the UI thread.</summary>
        internal static void Post(Uri address, IEnumerable<KeyValuePair<string, string>> fields, Action<string> done)
        {
            string body = string.Concat(fields.Select(f => f.Key + "=" + f.Value + "&"));
            Task<string> answer = PostAsync(address, body);
            Dispatcher.Current.AfterRequest(answer, () => done(answer.Result));
        }

        private static async Task<string> PostAsync(Uri address, string body)
        {
            try
            {
                HttpResponseMessage response = await Http.PostAsync(address, new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"));
                return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException)
            {
                return "";
            }
        }

        /// <summary>Pixel size of a PNG or JPEG file; null when the data is no image.</summary>
        internal static Size? PixelSize(byte[] data)
        {
            if (data == null || data.Length < 24) return null;
            int Word(int at) => (data[at] << 8) | data[at + 1];
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                return new Size((Word(16) << 16) | Word(18), (Word(20) << 16) | Word(22));
            }
            if (data[0] != 0xFF || data[1] != 0xD8) return null;
            for (int at = 2; at + 9 < data.Length && data[at] == 0xFF; at += 2 + Word(at + 2))
            {
                if (data[at + 1] >= 0xC0 && data[at + 1] <= 0xC3) return new Size(Word(at + 7), Word(at + 5));
            }
            return null;
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    /// <summary>The browser window: navigation and script calls are written to the host's output, not performed.</summary>
    public class HtmlWindow
    {
        internal static TextWriter Output { get; set; } = TextWriter.Null;

        public object Eval(string code)
        {
            Output.WriteLine("eval: " + code);
            return null;
        }

        public void Navigate(Uri navigateToUri)
        {
            Output.WriteLine("navigate: " + navigateToUri.AbsoluteUri);
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }
}

namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        internal UIElement Source { get; set; }

        /// <summary>Position relative to Source.</summary>
        internal Point Position { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            Point from = Source.Offset, to = relativeTo == null ? new Point() : relativeTo.Offset;
            return new Point(Position.X + from.X - to.X, Position.Y + from.Y - to.Y);
        }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum Key { Space }

    public static class FocusManager
    {
        internal static object Focused { get; set; }

        public static object GetFocusedElement()
        {
            return Focused;
        }
    }
}

namespace System.Windows.Ink
{
    public class Stroke : DependencyObject
    {
    }
}

namespace System.Windows.Documents
{
    internal class DocumentsPlaceholder
    {
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>The application's settings, kept as lines of "key, type, value" in a file of the storage folder.</summary>
    public class IsolatedStorageSettings
    {
        private static IsolatedStorageSettings _settings;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>Where the plug-in keeps this application's storage.</summary>
        internal static string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".supertowerdefense");

        private static string FilePath
        {
            get { return Path.Combine(Folder, "settings.txt"); }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (_settings != null) return _settings;
                _settings = new IsolatedStorageSettings();
                if (!File.Exists(FilePath)) return _settings;
                foreach (string[] line in File.ReadAllLines(FilePath).Select(l => l.Split(',', 3)))
                {
                    _settings._values[line[0]] = Convert.ChangeType(line[2], Type.GetType(line[1]), Globalization.CultureInfo.InvariantCulture);
                }
                return _settings;
            }
        }

        public object this[string key]
        {
            get { return _values[key]; }
            set { _values[key] = value; }
        }

        public bool Contains(string key)
        {
            return _values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(FilePath, _values.Select(v => v.Key + "," + v.Value.GetType().FullName + "," + Convert.ToString(v.Value, Globalization.CultureInfo.InvariantCulture)));
        }
    }
}

namespace System.Xml
{
    /// <summary>Resolves files inside the package folder.</summary>
    public class XmlXapResolver : XmlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            return File.OpenRead(System.Windows.Interop.Downloads.Resolve(absoluteUri).LocalPath);
        }
    }
}
