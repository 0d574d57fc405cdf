// Stand-in for Mono.Android (Java.IO, Java.Nio.Channels, Java.Net): files and streams over System.IO.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    public class File : Java.Lang.Object
    {
        public File(string pathname) { Path = pathname; }
        public File(File parent, string child) { Path = System.IO.Path.Combine(parent.Path, child); }
        public File(string parent, string child) { Path = System.IO.Path.Combine(parent, child); }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);
        public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);
        public bool Delete() { if (!System.IO.File.Exists(Path)) return false; System.IO.File.Delete(Path); return true; }
        public long Length() => System.IO.File.Exists(Path) ? new FileInfo(Path).Length : 0;
        public override string ToString() => Path;

        public static File CreateTempFile(string prefix, string suffix)
        {
            var dir = System.IO.Path.Combine(StandIn.Device.Current.Folder, "cache");
            string path;
            do path = System.IO.Path.Combine(dir, prefix + Guid.NewGuid().ToString("N").Substring(0, 10) + (suffix ?? ".tmp"));
            while (System.IO.File.Exists(path));
            System.IO.File.WriteAllBytes(path, new byte[0]);
            return new File(path);
        }
    }

    public sealed class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(string path, string mode) { Path = path; Mode = mode; }
        internal string Path { get; }
        internal string Mode { get; }
    }

    // Java streams are .NET streams in Xamarin; these keep the Java names src uses.
    public class FileInputStream : FileStream
    {
        public FileInputStream(string path) : base(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { }
        public FileInputStream(FileDescriptor fd) : this(fd.Path) { }
        public Java.Nio.Channels.FileChannel Channel => new Java.Nio.Channels.FileChannel(this);
    }

    public class FileOutputStream : FileStream
    {
        public FileOutputStream(string path) : base(path, FileMode.Create, FileAccess.Write) { }
        public FileOutputStream(FileDescriptor fd) : base(fd.Path, fd.Mode.Contains("a") ? FileMode.Append : FileMode.Create, FileAccess.Write) { }
        public Java.Nio.Channels.FileChannel Channel => new Java.Nio.Channels.FileChannel(this);
    }

    public class BufferedOutputStream : Stream
    {
        readonly BufferedStream inner;
        public BufferedOutputStream(Stream stream) { inner = new BufferedStream(stream); }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    public class RandomAccessFile : Java.Lang.Object
    {
        readonly FileStream stream;
        public RandomAccessFile(File file, string mode)
        {
            if (mode == "r" && !System.IO.File.Exists(file.Path)) throw new FileNotFoundException(file.Path + " (No such file or directory)");
            stream = new FileStream(file.Path, mode == "r" ? FileMode.Open : FileMode.OpenOrCreate, mode == "r" ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite);
        }
        public long Length() => stream.Length;
        public async Task ReadFullyAsync(byte[] b)
        {
            int read = 0;
            while (read < b.Length)
            {
                int n = await stream.ReadAsync(b, read, b.Length - read);
                if (n == 0) throw new IOException("EOF");
                read += n;
            }
        }
        public void Close() => stream.Dispose();
    }
}

namespace Java.Nio.Channels
{
    public class FileChannel : Java.Lang.Object
    {
        readonly FileStream stream;
        internal FileChannel(FileStream stream) { this.stream = stream; }
        public long Size() => stream.Length;

        public async Task<long> TransferToAsync(long position, long count, FileChannel target)
        {
            stream.Position = position;
            var buffer = new byte[81920];
            long done = 0;
            while (done < count)
            {
                int n = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count - done));
                if (n == 0) break;
                await target.stream.WriteAsync(buffer, 0, n);
                done += n;
            }
            await target.stream.FlushAsync();
            return done;
        }
    }
}

namespace Java.Net
{
    public class URL : Java.Lang.Object
    {
        public URL(string spec) { Spec = spec; }
        internal string Spec { get; }
    }
}
