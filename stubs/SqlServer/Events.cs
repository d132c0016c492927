// Stand-in SQL Server: part of the stand-in for this project's tests and tries, not SQL Server.
// Events.cs holds what the server remembers while it runs: the extended-event sessions (defined,
// started), the events their file targets hold, and the security ring buffer. It is shared by all
// connections, so every member takes the same lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>One error_reported event with the actions the sessions collect.</summary>
    public sealed class LoginEvent
    {
        public int Number, State;
        public string Message;
        public DateTime Time;                 // UTC
        public int? DatabaseId, ClientPid;
        public int SessionId;
        public string DatabaseContext, SqlText, AppName, HostName, NtUserName, SessionNtUserName, UserName;

        public string Timestamp { get { return Time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"); } }
    }

    /// <summary>One RING_BUFFER_SECURITY_ERROR record.</summary>
    public sealed class RingBufferRecord
    {
        public int Id, Spid;
        public string ApiName, CallingApiName, ErrorCode;
    }

    public sealed class EventSession
    {
        public string Name;
        public bool Running;
        public HashSet<int> ErrorNumbers;
        public string TargetFile;             // the file the target writes, e.g. C:\Data\X_0_1312.xel
    }

    public static class Events
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, EventSession> Sessions =
            new Dictionary<string, EventSession>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<KeyValuePair<string, LoginEvent>> Written = new List<KeyValuePair<string, LoginEvent>>();
        private static readonly List<RingBufferRecord> RingBuffer = new List<RingBufferRecord>();

        public static bool IsDefined(string name)
        {
            lock (Gate) return Sessions.ContainsKey(name);
        }

        public static bool IsRunning(string name)
        {
            lock (Gate) return Sessions.ContainsKey(name) && Sessions[name].Running;
        }

        /// <summary>CREATE EVENT SESSION: defined, stopped. fileName is the target's filename setting.</summary>
        public static void Create(string name, IEnumerable<int> errorNumbers, string fileName)
        {
            lock (Gate)
            {
                if (Sessions.ContainsKey(name))
                    throw new SqlServerError(25631, 1, 16, string.Format(
                        "The event session, \"{0}\", already exists.  Choose a unique name for the event session.", name));
                // The file target adds a rollover number and a time stamp before the extension.
                string stem = fileName.EndsWith(".xel", StringComparison.OrdinalIgnoreCase) ? fileName.Substring(0, fileName.Length - 4) : fileName;
                Sessions[name] = new EventSession
                {
                    Name = name,
                    ErrorNumbers = new HashSet<int>(errorNumbers),
                    TargetFile = string.Format("{0}_0_{1}.xel", stem, DateTime.UtcNow.Ticks / 10000)
                };
            }
        }

        /// <summary>ALTER EVENT SESSION ... STATE = START.</summary>
        public static void Start(string name)
        {
            lock (Gate)
            {
                if (!Sessions.ContainsKey(name))
                    throw new SqlServerError(15151, 1, 16, string.Format(
                        "Cannot alter the event session '{0}', because it does not exist or you do not have permission.", name));
                Sessions[name].Running = true;
            }
        }

        /// <summary>ALTER EVENT SESSION ... STATE = STOP.</summary>
        public static void Stop(string name)
        {
            lock (Gate)
            {
                if (!Sessions.ContainsKey(name) || !Sessions[name].Running)
                    throw new SqlServerError(25704, 1, 16, "The event session has already been stopped.");
                Sessions[name].Running = false;
            }
        }

        /// <summary>DROP EVENT SESSION; the files the target wrote stay.</summary>
        public static void Drop(string name)
        {
            lock (Gate)
            {
                if (!Sessions.Remove(name))
                    throw new SqlServerError(15151, 1, 16, string.Format(
                        "Cannot drop the event session '{0}', because it does not exist or you do not have permission.", name));
            }
        }

        /// <summary>An error was reported: every started session whose filter lists its number records it.</summary>
        public static void Raise(LoginEvent e)
        {
            lock (Gate)
            {
                foreach (var session in Sessions.Values)
                    if (session.Running && session.ErrorNumbers.Contains(e.Number))
                        Written.Add(new KeyValuePair<string, LoginEvent>(session.TargetFile, e));
            }
        }

        /// <summary>sys.fn_xe_file_target_read_file: the events in the files that match the pattern (* wildcards).</summary>
        public static List<LoginEvent> Read(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
            lock (Gate) return Written.Where(w => regex.IsMatch(w.Key)).Select(w => w.Value).ToList();
        }

        public static void AddRingBufferRecord(int spid, string apiName, string callingApiName, string errorCode)
        {
            lock (Gate)
                RingBuffer.Add(new RingBufferRecord
                {
                    Id = RingBuffer.Count == 0 ? 1 : RingBuffer[RingBuffer.Count - 1].Id + 1,
                    Spid = spid, ApiName = apiName, CallingApiName = callingApiName, ErrorCode = errorCode
                });
        }

        public static int? MaxRingBufferId()
        {
            lock (Gate) return RingBuffer.Count == 0 ? (int?)null : RingBuffer.Max(r => r.Id);
        }

        public static List<RingBufferRecord> RingBufferAfter(int id)
        {
            lock (Gate) return RingBuffer.Where(r => r.Id > id).ToList();
        }
    }
}
