// Stand-in for System.Runtime.WindowsRuntime: the AsTask and AsStreamForRead extensions that PdfVec
// calls by reflection, over the stand-in Windows types (stubs/Windows).
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op) { return Task.FromResult(op.GetResults()); }
        public static Task AsTask(this IAsyncAction op) { op.GetResults(); return Task.FromResult(true); }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this InMemoryRandomAccessStream s)
        {
            var m = new MemoryStream();
            s.Data.CopyTo(m);
            m.Position = 0;
            return m;
        }
    }
}
