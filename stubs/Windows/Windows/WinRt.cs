// Stand-in for the Windows Runtime metadata (Windows.winmd): files, streams and the PDF renderer; this machine has no PDF renderer.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncAction { Task Task { get; } }
    public interface IAsyncOperation<TResult> { Task<TResult> Task { get; } }

    internal sealed class AsyncAction : IAsyncAction { public AsyncAction(Task t) { Task = t; } public Task Task { get; } }
    internal sealed class AsyncOperation<T> : IAsyncOperation<T> { public AsyncOperation(Task<T> t) { Task = t; } public Task<T> Task { get; } }
}

namespace Windows.Storage
{
    using Windows.Foundation;

    public interface IStorageFile { }

    public sealed class StorageFile : IStorageFile
    {
        private StorageFile() { }
        /// <summary>
        /// This only checks that the file exists; the returned object keeps neither the path nor
        /// the contents, unlike the real StorageFile.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) =>
            new AsyncOperation<StorageFile>(Task.Run(() => File.Exists(path) ? new StorageFile() : throw new FileNotFoundException("File not found.", path)));
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }
    public interface IRandomAccessStream : IInputStream { }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        public MemoryStream Data { get; } = new MemoryStream();
        public void Seek(ulong position) => Data.Position = (long)position;
        public void Dispose() => Data.Dispose();
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    public sealed class PdfPageRenderOptions { public uint DestinationWidth { get; set; } }

    public sealed class PdfPage : IDisposable
    {
        private PdfPage() { }
        /// <summary>
        /// This always faults, whereas the real method writes the rendered page image into the
        /// stream.
        /// </summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) =>
            new AsyncAction(Task.FromException(new PlatformNotSupportedException("No PDF renderer on this machine.")));
        public void Dispose() { }
    }

    public sealed class PdfDocument
    {
        private PdfDocument() { }
        public uint PageCount => 0;
        public PdfPage GetPage(uint pageIndex) => throw new ArgumentOutOfRangeException(nameof(pageIndex));

        /// <summary>The operating system's PDF renderer is not present here, so loading always fails.</summary>
        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(IStorageFile file) =>
            new AsyncOperation<PdfDocument>(Task.FromException<PdfDocument>(new PlatformNotSupportedException("No PDF renderer on this machine.")));
    }
}
