/*
 * Serves one fixed byte range of a file as a read-only COM IStream, where stream position 0 is
 * file byte offset and the stream ends after length bytes. Seek converts between range-relative
 * and file positions, Read and CopyTo stop at the range end, and Clone opens its own handle at the
 * same relative position. Writing, resizing, locking and Revert throw NotSupportedException, and
 * Commit does nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Velmevan.Media
{
    /// <summary>
    /// Exposes a byte range from an existing file as a COM stream.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public sealed class ReadOnlyComStream : IStream, IDisposable
    {
        private readonly FileStream file;
        private readonly string path;
        private readonly long offset;
        private readonly long length;

        public ReadOnlyComStream(string path, long offset, long length)
        {
            this.path = path;
            this.offset = offset;
            this.length = length;
            file = File.OpenRead(path);
            // The range must lie inside the file: for a 100-byte file, offset 90 with length 20
            // fails because 90 is greater than 80. The handle is closed before throwing because
            // the caller never receives the object.
            if (offset < 0 || length < 0 || offset > file.Length - length)
            {
                file.Dispose();
                throw new ArgumentOutOfRangeException("length");
            }
            file.Position = offset;
        }

        public void Read(byte[] buffer, int count, IntPtr read)
        {
            // Reads are capped at the bytes left in the range: with length 10 and the position 7
            // bytes in, a request for 100 returns 3. A position past the range end reads 0.
            int got = file.Read(buffer, 0, (int)Math.Min(count, Math.Max(0, length - (file.Position - offset))));
            if (read != IntPtr.Zero) Marshal.WriteInt32(read, got);
        }

        public void Seek(long move, int origin, IntPtr position)
        {
            // Origin 1 is relative to the current position, 0 to the range start, and any other
            // value to the range end. Negative targets throw, while targets beyond the end are
            // accepted and then read nothing.
            long target = origin == 1 ? file.Position - offset + move :
                          origin == 0 ? move : length + move;
            if (target < 0) throw new IOException("Invalid stream position.");
            file.Position = offset + target;
            if (position != IntPtr.Zero) Marshal.WriteInt64(position, target);
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int flags)
        {
            stat = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = length, grfMode = 0 };
        }

        public void Clone(out IStream stream)
        {
            stream = new ReadOnlyComStream(path, offset, length);
            // The clone has its own file handle, so after this its position moves independently of
            // this stream.
            stream.Seek(file.Position - offset, 0, IntPtr.Zero);
        }

        public void CopyTo(IStream target, long count, IntPtr read, IntPtr written)
        {
            var buffer = new byte[65536];
            long done = 0;
            while (done < count)
            {
                int wanted = (int)Math.Min(buffer.Length,
                    Math.Min(count - done, Math.Max(0, length - (file.Position - offset))));
                int got = file.Read(buffer, 0, wanted);
                if (got == 0) break;
                target.Write(buffer, got, IntPtr.Zero);
                done += got;
            }
            if (read != IntPtr.Zero) Marshal.WriteInt64(read, done);
            if (written != IntPtr.Zero) Marshal.WriteInt64(written, done);
        }

        public void Write(byte[] buffer, int count, IntPtr written) { throw new NotSupportedException(); }
        public void SetSize(long size) { throw new NotSupportedException(); }
        public void Commit(int flags) { }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long offset, long count, int type) { throw new NotSupportedException(); }
        public void UnlockRegion(long offset, long count, int type) { throw new NotSupportedException(); }
        public void Dispose() { file.Dispose(); }
    }
}
