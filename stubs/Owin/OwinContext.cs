// Stand-in for Microsoft.Owin's IOwinContext, IOwinRequest, IOwinResponse, IHeaderDictionary,
// IFormCollection and PathString, backed by a System.Net.HttpListenerContext. The response body
// is buffered and sent when the pipeline has finished, so headers may be set at any time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IDictionary<string, object> Environment { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        IOwinContext Context { get; }
        string Method { get; set; }
        bool IsSecure { get; }
        PathString Path { get; set; }
        Uri Uri { get; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
        string RemoteIpAddress { get; set; }
        string LocalIpAddress { get; }
        IPrincipal User { get; set; }
        string ContentType { get; }
        Task<IFormCollection> ReadFormAsync();
    }

    public interface IOwinResponse
    {
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
        string ContentType { get; set; }
        Task WriteAsync(byte[] data);
    }

    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        string this[string key] { get; }
        string Get(string key);
        IList<string> GetValues(string key);
    }

    public interface IFormCollection : IReadableStringCollection { }

    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
        IList<string> GetCommaSeparatedValues(string key);
        void Append(string key, string value);
        void AppendValues(string key, params string[] values);
        void Set(string key, string value);
    }

    /// <summary>A request path: empty, or starting with '/'. Compared case-insensitively.</summary>
    public struct PathString : IEquatable<PathString>
    {
        public static readonly PathString Empty = new PathString("");

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
                throw new ArgumentException("The path must start with '/'", nameof(value));
            Value = value;
        }

        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);

        public bool StartsWithSegments(PathString other)
        {
            var value = Value ?? "";
            var start = other.Value ?? "";
            return value.StartsWith(start, StringComparison.OrdinalIgnoreCase)
                && (value.Length == start.Length || value[start.Length] == '/');
        }

        public bool Equals(PathString other) => string.Equals(Value ?? "", other.Value ?? "", StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is PathString p && Equals(p);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? "");
        public static bool operator ==(PathString a, PathString b) => a.Equals(b);
        public static bool operator !=(PathString a, PathString b) => !a.Equals(b);
        public override string ToString() => Value ?? "";
    }

    public class ReadableStringCollection : IFormCollection
    {
        protected readonly IDictionary<string, string[]> Store;

        public ReadableStringCollection(IDictionary<string, string[]> store) { Store = store; }

        public string this[string key] => Get(key);

        public string Get(string key) => Store.TryGetValue(key, out var v) && v != null ? string.Join(",", v) : null;

        public IList<string> GetValues(string key) => Store.TryGetValue(key, out var v) ? v : null;

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => Store.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Parses an application/x-www-form-urlencoded body or query string.</summary>
        public static ReadableStringCollection ParseUrlEncoded(string text)
        {
            var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (text ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var name = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                var value = eq < 0 ? "" : Decode(pair.Substring(eq + 1));
                if (!values.TryGetValue(name, out var list))
                    values[name] = list = new List<string>();
                list.Add(value);
            }
            return new ReadableStringCollection(values.ToDictionary(p => p.Key, p => p.Value.ToArray(), StringComparer.OrdinalIgnoreCase));
        }

        static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    public class HeaderDictionary : ReadableStringCollection, IHeaderDictionary
    {
        public HeaderDictionary() : base(new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)) { }

        public new string this[string key]
        {
            get => Get(key);
            set => Set(key, value);
        }

        string[] IDictionary<string, string[]>.this[string key]
        {
            get => Store[key];
            set => Store[key] = value;
        }

        public IList<string> GetCommaSeparatedValues(string key)
        {
            if (!Store.TryGetValue(key, out var values) || values == null)
                return null;
            return values.SelectMany(v => v.Split(',')).Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        public void Append(string key, string value) => AppendValues(key, value);

        public void AppendValues(string key, params string[] values)
        {
            Store[key] = Store.TryGetValue(key, out var old) && old != null ? old.Concat(values).ToArray() : values;
        }

        public void Set(string key, string value)
        {
            if (value == null)
                Store.Remove(key);
            else
                Store[key] = new[] { value };
        }

        public ICollection<string> Keys => Store.Keys;
        public ICollection<string[]> Values => Store.Values;
        public int Count => Store.Count;
        public bool IsReadOnly => false;
        public void Add(string key, string[] value) => Store.Add(key, value);
        public bool ContainsKey(string key) => Store.ContainsKey(key);
        public bool Remove(string key) => Store.Remove(key);
        public bool TryGetValue(string key, out string[] value) => Store.TryGetValue(key, out value);
        public void Add(KeyValuePair<string, string[]> item) => Store.Add(item);
        public void Clear() => Store.Clear();
        public bool Contains(KeyValuePair<string, string[]> item) => Store.Contains(item);
        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) => Store.CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<string, string[]> item) => Store.Remove(item);
    }

    /// <summary>The context of one HttpListener request.</summary>
    public class OwinContext : IOwinContext
    {
        public OwinContext(HttpListenerContext listenerContext)
        {
            ListenerContext = listenerContext;
            Request = new OwinRequest(this, listenerContext.Request);
            Response = new OwinResponse(this);
        }

        public HttpListenerContext ListenerContext { get; }
        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

        public T Get<T>(string key) => Environment.TryGetValue(key, out var v) && v != null ? (T)v : default(T);

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }

        /// <summary>Sends the buffered response to the client and closes it.</summary>
        internal async Task SendAsync()
        {
            var listenerResponse = ListenerContext.Response;
            listenerResponse.StatusCode = Response.StatusCode;
            if (!string.IsNullOrEmpty(Response.ReasonPhrase))
                listenerResponse.StatusDescription = Response.ReasonPhrase;
            foreach (var h in Response.Headers)
            {
                if (h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    listenerResponse.ContentType = string.Join(",", h.Value);
                    continue;
                }
                foreach (var v in h.Value)
                {
                    try { listenerResponse.AppendHeader(h.Key, v); }
                    catch (ArgumentException) { }
                }
            }
            var body = (MemoryStream)((OwinResponse)Response).Buffer;
            if (ListenerContext.Request.HttpMethod == "HEAD")
            {
                listenerResponse.ContentLength64 = body.Length;
            }
            else
            {
                listenerResponse.ContentLength64 = body.Length;
                body.Position = 0;
                await body.CopyToAsync(listenerResponse.OutputStream);
            }
            listenerResponse.Close();
        }
    }

    public class OwinRequest : IOwinRequest
    {
        readonly HttpListenerRequest request;
        readonly HeaderDictionary headers = new HeaderDictionary();
        IFormCollection form;

        public OwinRequest(IOwinContext context, HttpListenerRequest request)
        {
            Context = context;
            this.request = request;
            foreach (string key in request.Headers.AllKeys)
                headers.AppendValues(key, request.Headers.GetValues(key));
            Method = request.HttpMethod;
            Path = new PathString(Uri.UnescapeDataString(request.Url.AbsolutePath));
            Body = request.InputStream;
            RemoteIpAddress = request.RemoteEndPoint?.Address.ToString();
        }

        public IOwinContext Context { get; }
        public string Method { get; set; }
        public bool IsSecure => request.IsSecureConnection;
        public PathString Path { get; set; }
        public Uri Uri => request.Url;
        public IHeaderDictionary Headers => headers;
        public Stream Body { get; set; }
        public string RemoteIpAddress { get; set; }
        public string LocalIpAddress => request.LocalEndPoint?.Address.ToString();
        public IPrincipal User { get; set; }
        public string ContentType => headers.Get("Content-Type");

        /// <summary>
        /// Reads a url-encoded form once; the body is kept in memory so later readers (Web API)
        /// still get it.
        /// </summary>
        public async Task<IFormCollection> ReadFormAsync()
        {
            if (form != null)
                return form;
            var copy = new MemoryStream();
            await Body.CopyToAsync(copy);
            copy.Position = 0;
            Body = copy;
            var text = "";
            if ((ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                text = Encoding.UTF8.GetString(copy.ToArray());
            form = ReadableStringCollection.ParseUrlEncoded(text);
            return form;
        }
    }

    public class OwinResponse : IOwinResponse
    {
        readonly HeaderDictionary headers = new HeaderDictionary();

        public OwinResponse(IOwinContext context)
        {
            Context = context;
            Body = Buffer = new MemoryStream();
        }

        internal Stream Buffer { get; }
        public IOwinContext Context { get; }
        public int StatusCode { get; set; } = 200;
        public string ReasonPhrase { get; set; }
        public IHeaderDictionary Headers => headers;
        public Stream Body { get; set; }

        public string ContentType
        {
            get => headers.Get("Content-Type");
            set => headers.Set("Content-Type", value);
        }

        public Task WriteAsync(byte[] data) => Body.WriteAsync(data, 0, data.Length);
    }
}
