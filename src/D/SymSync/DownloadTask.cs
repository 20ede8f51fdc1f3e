/*
 * Downloads one source file over HTTP asynchronously and writes it under the current directory at
 * a path rebuilt from the source file name. Start counts the task in a static counter and issues
 * the request. ResponseCallback opens the response stream, and ReadStreamCallback reads
 * buffer-sized chunks into the file until the stream ends, then decrements the counter. If the
 * first chunk carries a license acceptance marker, the task reissues the request with the accepted
 * id instead of saving the page. A thread-pool wait aborts a request with no response within the
 * timeout, and WaitAllDownloadingTasks polls the counter until every task has ended.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;

namespace SymSync
{
    class DownloadTask
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static readonly TimeSpan DefaultTimeout = new TimeSpan(0, 15, 0);
        /// <summary>
        /// Shared by all tasks. It is incremented once in Start and decremented once when a task
        /// ends or fails, so Restart must not touch it.
        /// </summary>
        private static int _runningTasks = 0;

        public const int DefaultBufferSize = 4 * 1024;
        public const string DefaultUserAgent = "Microsoft-Symbol-Server/9.9.9.9 (C; V; ;)";

        private readonly Uri _uri;
        private readonly string _path;
        private TimeSpan _timeout;
        private HttpWebRequest _request;
        private HttpWebResponse _response;
        private Stream _stream;
        private FileStream _file;

        /// <summary>
        /// Becomes true once the content is known to be the file itself and not a license page;
        /// from then on every chunk is written.
        /// </summary>
        private bool _auth = false;
        private readonly byte[] _buf = new byte[DefaultBufferSize];
        /// <summary>
        /// Captures the word after Accept= in a license prompt; for example, a page containing
        /// IDYES:Accept:Accept=abc yields the id abc.
        /// </summary>
        private static Regex _accept = new Regex(@"IDYES:Accept:Accept=(\w*)");

        public DownloadTask(Uri uri, string path, TimeSpan timeout)
        {
            _uri = uri;
            _path = path;
            _timeout = timeout;
        }

        public void Start()
        {
            Interlocked.Increment(ref _runningTasks);
            Restart(_uri);
        }

        /// <summary>
        /// Creates a fresh request and begins it. The registered wait fires once, either when the
        /// response arrives or after _timeout, and only the timed-out case aborts the request.
        /// </summary>
        public void Restart(Uri uri)
        {
            _request = (HttpWebRequest)HttpWebRequest.Create(uri);
            _request.UserAgent = DefaultUserAgent;

            IAsyncResult ar = _request.BeginGetResponse(ResponseCallback, this);
            ThreadPool.RegisterWaitForSingleObject(ar.AsyncWaitHandle, TimeoutCallback, this, _timeout, true);
        }

        /// <summary>
        /// Polls in 100 ms steps and returns at once if no task is running.
        /// </summary>
        public static void WaitAllDownloadingTasks()
        {
            while (_runningTasks > 0)
            {
                Thread.Sleep(100);
            }
        }

        private static void TimeoutCallback(object state, bool timedOut)
        {
            try
            {
                // A signalled handle means the response came in time, so nothing is done.
                if (timedOut)
                {
                    DownloadTask task = state as DownloadTask;

                    if (task != null && task._request != null)
                    {
                        // Aborting makes EndGetResponse in ResponseCallback throw, and that
                        // handler decrements the running-task counter.
                        task._request.Abort();

                        _logger.WarnFormat("About download task for timeout, ignore file {0}", task._path);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("fail to process timeout", e);
            }
        }

        private static void ResponseCallback(IAsyncResult ar)
        {
            try
            {
                DownloadTask task = (DownloadTask)ar.AsyncState;

                task._response = (HttpWebResponse)task._request.EndGetResponse(ar);

                _logger.DebugFormat("Got response for request {0}", task._request.Address);

                task._stream = task._response.GetResponseStream();

                task._stream.BeginRead(task._buf, 0, task._buf.Length, ReadStreamCallback, task);
            }
            catch (Exception e)
            {
                _logger.Error("fail to process response", e);
                // A failure before reading starts ends the task here, since no read callback will
                // follow.
                Interlocked.Decrement(ref _runningTasks);
            }
        }

        private static void ReadStreamCallback(IAsyncResult ar)
        {
            try
            {
                DownloadTask task = (DownloadTask)ar.AsyncState;

                int size = task._stream.EndRead(ar);

                // EndRead returns zero at the end of the stream; a positive size means _buf holds
                // a new chunk.
                if (size > 0)
                {
                    _logger.DebugFormat("Read {0} bytes from {1}", size, task._request.Address);

                    // Only the first chunk is tested. It is decoded as UTF-16, and if it has no
                    // acceptance marker the task switches to saving mode for good.
                    if (!task._auth && !_accept.IsMatch(Encoding.Unicode.GetString(task._buf, 0, size)))
                        task._auth = true;

                    if (task._auth)
                    {
                        if (task._file == null)
                        {
                            // Drops the path root so the file lands under the current directory;
                            // for example, C:\src\lib\a.cs becomes src\lib\a.cs, and missing
                            // folders are created first.
                            string path = task._path.Substring(Path.GetPathRoot(task._path).Length);

                            if (!Directory.Exists(Path.GetDirectoryName(path)))
                                Directory.CreateDirectory(Path.GetDirectoryName(path));

                            task._file = File.Create(path);
                        }

                        task._file.Write(task._buf, 0, size);

                        // Chains the next read, so the task stays counted until a zero-size read
                        // or an exception.
                        task._stream.BeginRead(task._buf, 0, task._buf.Length, ReadStreamCallback, task);
                    }
                    else
                    {
                        // Reached only when the marker was found in the first chunk.
                        string str = Encoding.Unicode.GetString(task._buf, 0, size);
                        Match match = _accept.Match(str);

                        if (match.Success)
                        {
                            task._stream.Close();
                            if (task._file != null) task._file.Close();

                            task._auth = true;

                            string id = match.Groups[1].Value;

                            _logger.DebugFormat("Accept license id {0} for {1}", id, task._request.Address);

                            Uri uri = new Uri(string.Format("{0}?Accept={1}",
                                task._uri.ToString(), id));

                            task.Restart(uri);
                        }
                    }

                    // Returning skips the decrement below, because either another read or a
                    // restarted request still owns the task.
                    return;
                }
                else
                {
                    task._stream.Close();
                    task._file.Close();

                    _logger.DebugFormat("Finish reading from {0}", task._request.Address);
                }
            }
            catch (Exception e)
            {
                _logger.Error("fail to process async read", e);
            }

            // Reached after the end of the stream or after an exception, each of which ends the
            // task.
            Interlocked.Decrement(ref _runningTasks);
        }
    }
}
