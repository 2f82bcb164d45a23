// Stand-in for System.Runtime.WindowsRuntime.dll: turns Windows Runtime async operations and streams into .NET tasks and streams.
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;


namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) => source.Task;
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.Task;
    }

    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// This accepts only InMemoryRandomAccessStream and copies all of its bytes whatever its
        /// position. The real extension wraps any Windows Runtime input stream.
        /// </summary>
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) =>
            windowsRuntimeStream is InMemoryRandomAccessStream m ? new MemoryStream(m.Data.ToArray()) : throw new NotSupportedException();
    }
}
