// Stand-in for Windows message-mode named pipes (PipeStream, NamedPipeServerStream, NamedPipeClientStream),
// which Mono does not support: it carries messages between processes over a local Unix domain socket.
// Compiled in only where the build does not run on Windows (Directory.Build.props).
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Mono.Unix;

namespace System.IO.Pipes
{
    //! one Write is one message: a 4-byte length, then its bytes
    public abstract class PipeStream : Stream
    {
        private Socket _socket;
        private int _messageLeft;

        public bool IsConnected { get; private set; }

        public bool IsMessageComplete
        {
            get { return _messageLeft == 0; }
        }

        /// <summary>
        /// This stub only stores ReadMode, and reads always keep message boundaries whatever it is
        /// set to; the .NET property switches the pipe's read mode.
        /// </summary>
        public PipeTransmissionMode ReadMode { get; set; }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Flush() { }

        //! returns 0 when the other side has gone away
        public override int Read(byte[] buffer, int offset, int count)
        {
            var socket = _socket ?? throw new InvalidOperationException("Pipe is not connected.");
            try
            {
                if (_messageLeft == 0)
                {
                    var header = new byte[4];
                    int got = 0;
                    while (got < header.Length)
                    {
                        int received = socket.Receive(header, got, header.Length - got, SocketFlags.None);
                        if (received == 0)
                        {
                            IsConnected = false;
                            return 0;
                        }
                        got += received;
                    }
                    _messageLeft = BitConverter.ToInt32(header, 0);
                    if (_messageLeft == 0)
                    {
                        return 0;
                    }
                }

                int read = socket.Receive(buffer, offset, Math.Min(count, _messageLeft), SocketFlags.None);
                if (read == 0)
                {
                    IsConnected = false;
                    _messageLeft = 0;
                    return 0;
                }
                _messageLeft -= read;
                return read;
            }
            catch (SocketException ex)
            {
                throw new IOException(ex.Message, ex);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var socket = _socket;
            // A pipe that never connected gives IOException here, whereas .NET throws
            // InvalidOperationException for a pipe not yet connected and IOException only for a
            // broken one.
            if (socket == null || !IsConnected)
            {
                throw new IOException("Pipe is broken.");
            }

            var message = new byte[4 + count];
            BitConverter.GetBytes(count).CopyTo(message, 0);
            Buffer.BlockCopy(buffer, offset, message, 4, count);
            try
            {
                socket.Send(message);
            }
            catch (SocketException ex)
            {
                IsConnected = false;
                throw new IOException(ex.Message, ex);
            }
        }

        internal static string SocketPath(string pipeName)
        {
            return Path.Combine(Path.GetTempPath(), "pipe_" + pipeName);
        }

        internal static Socket NewSocket()
        {
            return new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        }

        internal void Attach(Socket socket)
        {
            _socket = socket;
            _messageLeft = 0;
            IsConnected = true;
        }

        internal void CloseSocket()
        {
            IsConnected = false;
            var socket = Interlocked.Exchange(ref _socket, null);
            if (socket != null)
            {
                // wakes a Read blocked on another thread; it then returns 0
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                socket.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            CloseSocket();
            base.Dispose(disposing);
        }
    }

    //! one instance: it listens until its client connects, then no other client can connect to it
    public sealed class NamedPipeServerStream : PipeStream
    {
        private readonly string _path;
        private Socket _listener;

        /// <summary>
        /// This stub uses only pipeName and ignores the direction, instance limit, transmission
        /// mode, options, buffer sizes and pipeSecurity that the .NET class applies when it creates
        /// the pipe.
        /// </summary>
        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode,
            PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        {
            _path = SocketPath(pipeName);
            _listener = NewSocket();
            try
            {
                // a socket file left behind by a process that ended without closing its pipe
                File.Delete(_path);
                _listener.Bind(new UnixEndPoint(_path));
                _listener.Listen(1);
            }
            catch (SocketException ex)
            {
                _listener.Close();
                throw new IOException(ex.Message, ex);
            }
        }

        //! the callback runs when a client has connected, or when the pipe was closed while it waited
        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            var wait = Task.Factory.StartNew(s => WaitForConnection(), state, TaskCreationOptions.LongRunning);
            if (callback != null)
            {
                wait.ContinueWith(t => callback(t), TaskContinuationOptions.LongRunning);
            }
            return wait;
        }

        public void EndWaitForConnection(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                throw new ArgumentNullException(nameof(asyncResult));
            }
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// This only closes the connection, and the listener was already closed when the client was
        /// accepted, so this instance cannot take another client; in .NET a disconnected server
        /// instance can wait for a new client.
        /// </summary>
        public void Disconnect()
        {
            CloseSocket();
        }

        private void WaitForConnection()
        {
            try
            {
                var client = _listener.Accept();
                CloseListener();
                // tells the client that it holds this instance
                client.Send(new byte[] { 1 });
                Attach(client);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                throw new IOException("The pipe has been closed.", ex);
            }
        }

        private void CloseListener()
        {
            var listener = Interlocked.Exchange(ref _listener, null);
            if (listener != null)
            {
                listener.Close();
                File.Delete(_path);
            }
        }

        protected override void Dispose(bool disposing)
        {
            CloseListener();
            base.Dispose(disposing);
        }
    }

    public sealed class NamedPipeClientStream : PipeStream
    {
        private readonly string _path;

        /// <summary>
        /// This stub ignores serverName and direction, so the connection is always local, whereas
        /// .NET connects to the named machine.
        /// </summary>
        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction)
        {
            _path = SocketPath(pipeName);
        }

        //! waits while no server instance is free, up to timeout milliseconds
        public void Connect(int timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var socket = NewSocket();
                try
                {
                    socket.Connect(new UnixEndPoint(_path));
                    socket.ReceiveTimeout = Math.Max(1, timeout - (int)watch.ElapsedMilliseconds);
                    if (socket.Receive(new byte[1]) == 1)
                    {
                        socket.ReceiveTimeout = 0;
                        Attach(socket);
                        return;
                    }
                }
                catch (SocketException)
                {
                }

                socket.Close();
                if (watch.ElapsedMilliseconds >= timeout)
                {
                    throw new TimeoutException("No pipe instance became free in time.");
                }
                Thread.Sleep(20);
            }
        }
    }
}
