// Stand-in for UnityEngine.Networking's download and upload handlers: DownloadHandler (text),
// DownloadHandlerBuffer (keeps the body in memory), DownloadHandlerFile (writes the body to a file as it
// arrives; removeFileOnAbort), UploadHandler and UploadHandlerRaw (a byte[] body).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] received;
        Encoding charset;

        internal DownloadHandler() { }

        /// <summary>The downloaded bytes as text, in the response's charset (UTF-8 when it names none).</summary>
        public string text => GetText();

        public virtual void Dispose() { }

        protected virtual string GetText()
        {
            if (received == null || received.Length == 0) return "";
            var encoding = charset ?? Encoding.UTF8;
            int skip = encoding is UTF8Encoding && received.Length >= 3 && received[0] == 0xEF && received[1] == 0xBB && received[2] == 0xBF ? 3 : 0;
            return encoding.GetString(received, skip, received.Length - skip);
        }

        // ---- what the request calls ----

        /// <summary>Where the body is written as it arrives (on the request's worker thread).</summary>
        internal virtual Stream OpenSink() => new MemoryStream();

        /// <summary>The whole body, on the main thread; returns why it cannot be used, or null.</summary>
        internal virtual string Receive(byte[] body, Encoding bodyCharset, bool success)
        {
            received = body;
            charset = bodyCharset;
            return null;
        }

        /// <summary>The request was aborted (may be called twice: at Abort, and when the transfer stops).</summary>
        internal virtual void Aborted() { }

        /// <summary>A finished request's handler, for the handlers' GetContent: throws as Unity's does on an
        /// unfinished request, and with the server's error on a protocol error.</summary>
        internal static T Checked<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            if (www.result == UnityWebRequest.Result.ProtocolError) throw new InvalidOperationException(www.error);
            return (T)www.downloadHandler;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path cannot be null or empty", nameof(path));
            this.path = path;
        }

        /// <summary>Deletes the file when the request is aborted.</summary>
        public bool removeFileOnAbort { get; set; }

        protected override string GetText() => throw new NotSupportedException("String access is not supported");

        internal override Stream OpenSink()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete);
        }

        internal override string Receive(byte[] body, Encoding bodyCharset, bool success) => null;

        internal override void Aborted()
        {
            if (!removeFileOnAbort) return;
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public class UploadHandler : IDisposable
    {
        internal UploadHandler() { }

        /// <summary>The bytes sent as the request body.</summary>
        internal virtual byte[] Payload => null;

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        readonly byte[] bytes;

        public UploadHandlerRaw(byte[] data) { bytes = data ?? Array.Empty<byte>(); }

        internal override byte[] Payload => bytes;
    }
}
