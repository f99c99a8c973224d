// The WPF and Windows framework types that the linked project files name. net10.0 on Linux has
// none of them; they are declared here with only the members those files use, and do nothing.
using System;
using System.IO;

namespace System.Windows
{
    public class Application
    {
        /// <summary>
        /// A single shared instance whose Resources table starts empty, so any resource lookup
        /// finds nothing unless a test adds entries.
        /// </summary>
        public static Application Current { get; } = new Application();
        public System.Collections.Hashtable Resources { get; } = new System.Collections.Hashtable();
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
    }

    public abstract class ImageSource
    {
    }

    public static class ColorConverter
    {
        /// <summary>
        /// Ignores the string and always gives a default Color.
        /// </summary>
        public static object ConvertFromString(string value) => new Color();
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapFrame : ImageSource
    {
        /// <summary>
        /// Ignores the URI; the frame it returns holds no image.
        /// </summary>
        public static BitmapFrame Create(Uri uri) => new BitmapFrame();
    }

    public enum BitmapCreateOptions { None, PreservePixelFormat }

    public enum BitmapCacheOption { Default, OnLoad }

    public class BitmapImage
    {
        public BitmapCreateOptions CreateOptions { get; set; }
        public BitmapCacheOption CacheOption { get; set; }
        public Uri UriSource { get; set; }
        public Stream StreamSource { get; set; }
        /// <summary>
        /// BeginInit, EndInit and Freeze are empty, so setting UriSource or StreamSource loads
        /// nothing.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }
        public void Freeze() { }
    }
}

namespace System.Windows.Controls
{
}

namespace System.Windows.Threading
{
    /// <summary>
    /// Start and Stop do nothing and Tick is never raised, so any handler attached to it never runs
    /// under test.
    /// </summary>
    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;
        public void Start() { }
        public void Stop() { }
    }
}

namespace System.ServiceModel.Channels
{
    public abstract class Binding
    {
    }
}

namespace System.Printing
{
    [Flags]
    public enum PrintQueueAttributes { None = 0 }

    /// <summary>
    /// Only these flags are declared, with the same values as System.Printing's PaperOut and
    /// PaperProblem.
    /// </summary>
    [Flags]
    public enum PrintQueueStatus { None = 0, PaperOut = 0x10, PaperProblem = 0x40 }

    public class PrintQueue : IDisposable
    {
        /// <summary>
        /// QueueAttributes and QueueStatus are never set and stay None, and Refresh changes
        /// nothing, so the queue always reads as having no paper problem.
        /// </summary>
        public PrintQueueAttributes QueueAttributes { get; }
        public PrintQueueStatus QueueStatus { get; }
        public void Refresh() { }
        public void Dispose() { }
    }

    public static class LocalPrintServer
    {
        /// <summary>
        /// Returns a new queue on each call.
        /// </summary>
        public static PrintQueue GetDefaultPrintQueue() => new PrintQueue();
    }
}
