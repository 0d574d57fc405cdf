/*
 * Moves bytes between app files and Android URIs, which are either content URIs resolved through
 * the ContentResolver or plain file paths. Each entry point branches on IsMediaStore: content URIs
 * use file descriptors or streams from the resolver, and anything else is read as a filesystem
 * path. CopyToAsync is the shared channel copy used both for writing to content URIs and for
 * copying from them, and it stops after repeated zero-byte transfers. ReadPickedFile loads a whole
 * file into memory, and GetStream relies on it for URIs that are not content URIs.
 */
using Java.Nio.Channels;
using Android.Runtime;
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Net;
using Android.Content.Res;
using Java.IO;
using Android.Provider;
using IOFile = System.IO.File;
using AStream = System.IO.Stream;
using AndroidApplication = Android.App.Application;
using AndroidDatabase = Android.Database;

namespace MeltaRo {
    public class IOUtil {

        /// <summary>
        /// Finds a display name first, then lets Tools.GetFileName split off the extension.
        /// </summary>
        public static string GetFileName(Android.Net.Uri uri, out string extension) {
            return Tools.GetFileName(GetName(uri), out extension);
        }

        static string GetName(Android.Net.Uri contentUri) {
            // For content URIs the provider's DisplayName column is preferred. Runtime exceptions
            // from the query are swallowed, and the name then comes from the path.
            if (IsMediaStore(contentUri.Scheme)) {
                AndroidDatabase.ICursor cursor = null;
                try {
                    var proj = new[] { MediaStore.MediaColumns.DisplayName };
                    cursor = AndroidApplication.Context.ContentResolver.Query(contentUri, proj, null, null, null);
                    if (cursor != null && cursor.MoveToFirst()) {
                        var nameIndex = cursor.GetColumnIndexOrThrow(MediaStore.MediaColumns.DisplayName);
                        var name = cursor.GetString(nameIndex);
                        if (name != null)
                            return name;
                    }
                } catch (Java.Lang.RuntimeException) {
                    // Do nothing
                } finally {
                    // The cursor is closed in finally so it is released even when the column
                    // lookup throws.
                    cursor?.Close();
                }
            }

            // Names without a dot whose path mentions image or jpeg get .jpg added. For example, a
            // last segment 1234 on an image path becomes 1234.jpg.
            if (!contentUri.LastPathSegment.Contains('.'))
                if (contentUri.Path.Contains("image") || contentUri.Path.Contains("jpeg"))
                    return contentUri.LastPathSegment + ".jpg";

            return contentUri.LastPathSegment;
        }

        public static async Task WriteToUrl(byte[] bytes, Android.Net.Uri data) {
            // Mode "wt" truncates, so shorter content leaves no old bytes at the end.
            using (var outStream = AndroidApplication.Context.ContentResolver.OpenOutputStream(data, "wt"))
                await outStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        public static async Task WriteToUrl(string path, Android.Net.Uri data) {
            if (path == null || data == null)
                return;
            // For this one provider authority the descriptor route is skipped and the stream
            // fallback below is used directly.
            if (data.Authority != "com.google.android.apps.docs.storage")
                try {
                    using (var fd_out = AndroidApplication.Context.ContentResolver.OpenAssetFileDescriptor(data, "wt"))
                    using (var outStream = new FileOutputStream(fd_out.FileDescriptor))
                    using (var inStream = new FileInputStream(path)) {
                        await CopyToAsync(inStream, outStream).ConfigureAwait(false);
                        // Returning here skips the fallback. An IOException anywhere in this block
                        // falls through to the fallback, which reopens and truncates the target.
                        return;
                    }
                } catch (Java.IO.IOException) { } //Workaround if IOStreams are not supported by document provider

            using (var stream = AndroidApplication.Context.ContentResolver.OpenOutputStream(data, "wt"))
            using (var javaStream = new BufferedOutputStream(stream))
            using (var fileInStream = new FileStream(path, FileMode.Open)) {
                // The buffer is allocated in full on every call, so the fallback needs that much
                // free memory before it writes anything.
                var buffer = new byte[20000000]; //20MB
                int c;
                while ((c = fileInStream.Read(buffer, 0, buffer.Length)) > 0) {
                    await javaStream.WriteAsync(buffer, 0, c).ConfigureAwait(false);
                    GC.Collect(); //Workaround if out of memory errors occur
                }
                // Flushing before closing makes sure the buffered stream's last partial chunk
                // reaches the provider.
                javaStream.Flush();
                javaStream.Close();
            }
        }

        /// <summary>
        /// Copies through file channels starting from the running total, and counts transfers that
        /// move zero bytes. The loop ends when every byte has moved or after 3 zero transfers in
        /// total, which need not be in a row. For example, with fileSize 10 and transfers of 4, 0
        /// and 6, the copy succeeds with one failed attempt.
        /// </summary>
        static async Task CopyToAsync(FileInputStream inStream, FileOutputStream outStream) {
            var fileSize = inStream.Channel.Size();
            long transferredTotal = 0;
            long failedAttempts = 0;
            while (transferredTotal < fileSize && failedAttempts < 3) {
                var transferred = await inStream.Channel.TransferToAsync(transferredTotal, fileSize - transferredTotal, outStream.Channel).ConfigureAwait(false);
                transferredTotal += transferred;
                if (transferred == 0)
                    failedAttempts++;
            }

            // When this throws, the streams are not closed here, and both callers dispose them
            // through their using blocks.
            if (failedAttempts == 3)
                throw new Exception("exceeded max number of copy attempts");

            inStream.Close();
            outStream.Close();
        }

        /// <summary>
        /// Any scheme that starts with "content", in any letter case, counts. A null scheme throws.
        /// </summary>
        public static bool IsMediaStore(string scheme)
            => scheme.StartsWith("content", StringComparison.OrdinalIgnoreCase);

        public static async Task CopyPickedFile(Android.Net.Uri data, string destination) {
            // URIs that are not content URIs are treated as local paths, and the copy overwrites
            // an existing destination.
            if (IsMediaStore(data.Scheme))
                using (AssetFileDescriptor fd = AndroidApplication.Context.ContentResolver.OpenAssetFileDescriptor(data, "r"))
                using (FileInputStream inStream = new FileInputStream(fd.FileDescriptor))
                using (FileOutputStream outStream = new FileOutputStream(destination))
                    await CopyToAsync(inStream, outStream).ConfigureAwait(false);
            else
                IOFile.Copy(data.Path, destination, true);
        }

        /// <summary>
        /// A maxSize of -1 means no limit. Going over the limit is reported as
        /// InsufficientMemoryException, the same exception thrown when reading runs out of memory.
        /// </summary>
        public static async Task<byte[]> ReadPickedFile(Android.Net.Uri uri, long maxSize = -1) {
            if (IsMediaStore(uri.Scheme))
                try {
                    using (AssetFileDescriptor fd = AndroidApplication.Context.ContentResolver.OpenAssetFileDescriptor(uri, "r")) {
                        // A descriptor that reports an unknown length (-1) passes this size check.
                        if (maxSize != -1 && fd.Length > maxSize)
                            throw new InsufficientMemoryException();
                        using (var inStream = fd.CreateInputStream())
                        using (MemoryStream ms = new MemoryStream()) {
                            await inStream.CopyToAsync(ms).ConfigureAwait(false);
                            return ms.ToArray();
                        }
                    }
                } catch (OutOfMemoryException) {
                    throw new InsufficientMemoryException();
                }

            var f = new RandomAccessFile(new Java.IO.File(uri.Path), "r");
            try {
                var t = f.Length();
                // Casting to int cuts off lengths above int.MaxValue. The comparison with t below
                // catches this, because a file of about 3 GB no longer equals its cast value.
                var l = (int)t;
                if (maxSize != -1 && l > maxSize)
                    throw new InsufficientMemoryException();
                if (l != t)
                    throw new Java.IO.IOException("Filesize exceeds allowed size");

                var data = new byte[l];
                await f.ReadFullyAsync(data);
                return data;
            } finally {
                f.Close();
            }
        }

        public static async Task<AStream> GetStream(Android.Net.Uri uri) {
            // Content URIs are streamed directly, while plain paths are read fully into memory
            // first.
            if (IsMediaStore(uri.Scheme))
                return AndroidApplication.Context.ContentResolver.OpenInputStream(uri);
            else
                return new MemoryStream(await ReadPickedFile(uri).ConfigureAwait(false));
        }
    }
}
