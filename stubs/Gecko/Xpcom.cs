// Stand-in for GeckoFX 29's XPCOM layer (namespace Gecko): the components, interfaces and the
// download hook that Form1 calls, written from those calls. It loads no XULRunner engine.
using System;
using System.IO;
using System.Net;

namespace Gecko
{
    public static class Xpcom
    {
        internal static string BinDirectory;

        public static void Initialize(string binDirectory)
        {
            BinDirectory = binDirectory;
        }

        public static T CreateInstance<T>(string contractID)
        {
            switch (contractID)
            {
                case "@mozilla.org/file/local;1": return (T)(object)new LocalFile();
                case "@mozilla.org/embedding/browser/nsWebBrowserPersist;1": return (T)(object)new WebBrowserPersist();
                case "@mozilla.org/download-manager;1": return (T)(object)new DownloadManager();
            }
            throw new ArgumentException("No component for " + contractID);
        }
    }

    public static class IOService
    {
        public static nsIURI CreateNsIUri(string url)
        {
            return new UriReference(new Uri(url));
        }
    }

    public class nsAString : IDisposable
    {
        private readonly string value;

        public nsAString(string value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value;
        }

        public void Dispose()
        {
        }
    }

    public interface nsISupports { }
    public interface nsIURI : nsISupports { }
    public interface nsICancelable : nsISupports { }
    public interface nsIWebProgressListener : nsISupports { }
    public interface nsIMIMEInfo : nsISupports { }
    public interface nsIDownload : nsISupports { }

    public interface nsILocalFile : nsISupports
    {
        void InitWithPath(nsAString filePath);
    }

    public interface nsIDownloadManager : nsISupports
    {
        nsIDownload AddDownload(short downloadType, nsIURI source, nsIURI target, nsAString displayName, nsIMIMEInfo mimeInfo,
            long startTime, nsILocalFile tempFile, nsICancelable cancelable, bool isPrivate);
    }

    public interface nsIWebBrowserPersist : nsICancelable
    {
        void SetPersistFlagsAttribute(uint persistFlags);
        void SetProgressListenerAttribute(nsIWebProgressListener progressListener);
        void SaveURI(nsIURI uri, nsISupports cacheKey, nsIURI referrer, object postData, string extraHeaders, nsISupports file, object privacyContext);
    }

    internal sealed class UriReference : nsIURI
    {
        internal readonly Uri Uri;

        internal UriReference(Uri uri)
        {
            Uri = uri;
        }
    }

    internal sealed class MimeInfo : nsIMIMEInfo
    {
        internal readonly string Type;

        internal MimeInfo(string type)
        {
            Type = type;
        }
    }

    internal sealed class LocalFile : nsILocalFile
    {
        internal string Path;

        public void InitWithPath(nsAString filePath)
        {
            Path = filePath.ToString();
        }
    }

    internal sealed class Download : nsIDownload, nsIWebProgressListener { }

    internal sealed class DownloadManager : nsIDownloadManager
    {
        public nsIDownload AddDownload(short downloadType, nsIURI source, nsIURI target, nsAString displayName, nsIMIMEInfo mimeInfo,
            long startTime, nsILocalFile tempFile, nsICancelable cancelable, bool isPrivate)
        {
            // Ignores every argument and returns an empty Download that tracks nothing, whereas
            // Gecko's download manager registers the transfer and follows its progress.
            return new Download();
        }
    }

    internal sealed class WebBrowserPersist : nsIWebBrowserPersist
    {
        internal uint PersistFlags;
        internal nsIWebProgressListener ProgressListener;

        public void SetPersistFlagsAttribute(uint persistFlags)
        {
            PersistFlags = persistFlags;
        }

        public void SetProgressListenerAttribute(nsIWebProgressListener progressListener)
        {
            ProgressListener = progressListener;
        }

        // Fetches the source and writes it to the file once the caller's handler has returned
        // (the completion comes back through the UI thread's message loop).
        public void SaveURI(nsIURI uri, nsISupports cacheKey, nsIURI referrer, object postData, string extraHeaders, nsISupports file, object privacyContext)
        {
            // Only a target made by IOService.CreateNsIUri works here; an nsILocalFile fails this
            // cast, although Gecko's SaveURI accepts either kind. The stored persist flags and
            // progress listener are never used, so no progress or completion is reported.
            string path = ((UriReference)file).Uri.LocalPath;
            var client = new WebClient();
            client.DownloadDataCompleted += (sender, e) =>
            {
                if (e.Error == null && !e.Cancelled)
                {
                    File.WriteAllBytes(path, e.Result);
                }
                client.Dispose();
            };
            client.DownloadDataAsync(((UriReference)uri).Uri);
        }
    }

    public class LauncherDialogEvent : EventArgs
    {
        internal LauncherDialogEvent(string url, string filename, nsIMIMEInfo mime)
        {
            Url = url;
            Filename = filename;
            Mime = mime;
        }

        public string Url { get; private set; }
        public string Filename { get; private set; }
        public nsIMIMEInfo Mime { get; private set; }
    }

    public static class LauncherDialog
    {
        public static event EventHandler<LauncherDialogEvent> Download;

        internal static void OnDownload(object sender, LauncherDialogEvent e)
        {
            if (Download != null)
            {
                Download(sender, e);
            }
        }
    }
}
