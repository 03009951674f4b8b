// Part of the DP stand-in. Mono's SslStream keeps the base Stream's BeginRead and BeginWrite, which wait for each
// other, so SslTunnel's write stalls behind its own pending read; this stream hands both on as tasks, which run
// side by side.
namespace DpStandIn
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

    class TaskStream : Stream
    {
        readonly Stream inner;

        public TaskStream(Stream inner)
        {
            this.inner = inner;
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            Task<int> task = inner.ReadAsync(buffer, offset, count);
            task.ContinueWith(t => callback(t));
            return task;
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            Task task = inner.WriteAsync(buffer, offset, count);
            task.ContinueWith(t => callback(t));
            return task;
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
        public override void Flush() { inner.Flush(); }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
