// Stand-in for the vendor's application framework: singletons, service base, delays, trace
// window (written to standard error) and the folders the config files are read from.
using System;
using System.IO;
using System.Threading;

namespace Singleton
{
    public class NormalSingleton<T> where T : class, new()
    {
        public static T Instance { get; } = new T();
    }
}

namespace Nova.SampleFrameWork.Common
{
    public class NormalSingleton<T> where T : class, new()
    {
        public static T Instance => global::Singleton.NormalSingleton<T>.Instance;
    }

    public abstract class AbstractService<T>
    {
    }
}

namespace Nova.SampleFrameWork.Utilities
{
    public static class ThreadUtils
    {
        public static void Delay(int milliseconds, int interval = 0) => Thread.Sleep(milliseconds);
    }

    public static class ThreadNewUtils
    {
        public static void Delay(int milliseconds, int interval) => Thread.Sleep(milliseconds);
    }

    public static class ApplicationTraceManager
    {
        public static void AddOutputString(string text) => Console.Error.WriteLine(text);
    }
}

namespace Nova.DMLayer.Common
{
    public static class ApplicationConstants
    {
        public static string FormatBrushFolderPath { get; set; } = Path.Combine(Path.GetDirectoryName(typeof(ApplicationConstants).Assembly.Location), "FormatBrush");
    }

    public static class ReaderData
    {
        public static string ApplicationFolderPath { get; set; } = Path.GetDirectoryName(typeof(ReaderData).Assembly.Location);
    }
}
