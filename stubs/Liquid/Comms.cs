// Stand-in for the outside Liquid library's web helper (Liquid.Components.Comms), written from the game's calls:
// it posts form fields to an address and hands the answer back on the UI thread.
using System;
using System.Collections.Generic;
using System.Windows.Interop;

namespace Liquid.Components
{
    public class HttpResponseCompleteEventArgs : EventArgs
    {
        public HttpResponseCompleteEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; }
    }

    public delegate void HttpResponseCompleteEventHandler(HttpResponseCompleteEventArgs e);

    public class Comms
    {
        private readonly Uri _uri;
        private readonly KeyValuePair<string, string>[] _fields;

        /// <summary>A request of the given method ("POST") carrying the fields as a form.</summary>
        public Comms(Uri uri, string method, bool flag, params KeyValuePair<string, string>[] fields)
        {
            _uri = uri;
            _fields = fields;
        }

        public event HttpResponseCompleteEventHandler ResponseComplete;

        /// <summary>Starts the request and returns at once; ResponseComplete follows with the answer's body.</summary>
        public void Execute(object state)
        {
            Downloads.Post(_uri, _fields, body => ResponseComplete?.Invoke(new HttpResponseCompleteEventArgs(body)));
        }
    }
}
