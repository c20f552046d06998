// Stand-in for the instrument I/O (VISA) library, which is a device driver and cannot be had here.
// The instruments present are the resource names listed, ';'-separated, in the environment variable
// VISA_RESOURCES. Every session opened on one of them shares its register memory per address space,
// kept in this process. Only the members that the library calls are here.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace AgVisa32Lib
{
    public static class VisaConstants
    {
        public const int VI_SUCCESS = 0;
    }

    public static class VisaAttributes
    {
        public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
    }

    public static class AgVisa32
    {
        public const int VI_ATTR_TMO_VALUE = VisaAttributes.VI_ATTR_TMO_VALUE;
        public const int VI_EVENT_PXI_INTR = 0x3FFF2022;
        public const short VI_PXI_BAR0_SPACE = 11;
        public const short VI_HNDLR = 2;

        public delegate int viEventHandler(int vi, int eventType, int context, int userHandle);

        const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
        const int VI_ERROR_INV_EXPR = unchecked((int)0xBFFF0010);
        const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);

        /// <summary>
        /// A resource manager (no resource), an instrument session, or a find list (Found).
        /// </summary>
        class Session
        {
            public string Resource;
            public Queue<string> Found;
            public readonly Dictionary<int, int> Attributes = new Dictionary<int, int>();
            public readonly Dictionary<int, viEventHandler> Handlers = new Dictionary<int, viEventHandler>();
        }

        static readonly object s_lock = new object();
        static readonly Dictionary<int, Session> s_sessions = new Dictionary<int, Session>();
        static readonly Dictionary<string, Dictionary<long, int>> s_memory = new Dictionary<string, Dictionary<long, int>>(StringComparer.OrdinalIgnoreCase);
        static int s_lastHandle;

        static string[] Present()
        {
            return (Environment.GetEnvironmentVariable("VISA_RESOURCES") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static int Add(Session session)
        {
            s_sessions.Add(++s_lastHandle, session);
            return s_lastHandle;
        }

        static Dictionary<long, int> Memory(int vi)
        {
            Session session;
            if (!s_sessions.TryGetValue(vi, out session) || session.Resource == null) return null;
            Dictionary<long, int> memory;
            if (!s_memory.TryGetValue(session.Resource, out memory))
                s_memory.Add(session.Resource, memory = new Dictionary<long, int>());
            return memory;
        }

        static long Key(short space, long offset)
        {
            return ((long)space << 32) | (uint)offset;
        }

        public static int viOpenDefaultRM(out int sesn)
        {
            lock (s_lock) sesn = Add(new Session());
            return VisaConstants.VI_SUCCESS;
        }

        /// <summary>
        /// The stub checks only that the name is listed in VISA_RESOURCES, ignoring case, and
        /// ignores accessMode and openTimeout, whereas VISA honours lock requests and the open
        /// timeout.
        /// </summary>
        public static int viOpen(int sesn, string rsrcName, int accessMode, int openTimeout, out int vi)
        {
            lock (s_lock)
            {
                vi = 0;
                Session rm;
                if (!s_sessions.TryGetValue(sesn, out rm) || rm.Resource != null || rm.Found != null) return VI_ERROR_INV_OBJECT;
                if (Array.FindIndex(Present(), r => string.Equals(r, rsrcName, StringComparison.OrdinalIgnoreCase)) < 0) return VI_ERROR_RSRC_NFOUND;
                vi = Add(new Session { Resource = rsrcName });
                return VisaConstants.VI_SUCCESS;
            }
        }

        /// <summary>
        /// The stub removes only the given session, whereas closing a resource manager in VISA also
        /// closes every session and find list opened through it.
        /// </summary>
        public static int viClose(int vi)
        {
            lock (s_lock) return s_sessions.Remove(vi) ? VisaConstants.VI_SUCCESS : VI_ERROR_INV_OBJECT;
        }

        /// <summary>
        /// The stub stores any attribute and value without checks, unlike VISA, which rejects
        /// unsupported attributes and values out of range.
        /// </summary>
        public static int viSetAttribute(int vi, int attribute, int value)
        {
            lock (s_lock)
            {
                Session session;
                if (!s_sessions.TryGetValue(vi, out session)) return VI_ERROR_INV_OBJECT;
                session.Attributes[attribute] = value;
                return VisaConstants.VI_SUCCESS;
            }
        }

        /// <summary>
        /// '?' matches any one character and '*' repeats the one before it, without regard to case.
        /// </summary>
        public static int viFindRsrc(int sesn, string expr, out int findList, out int retCnt, StringBuilder desc)
        {
            lock (s_lock)
            {
                findList = 0;
                retCnt = 0;
                Session rm;
                if (!s_sessions.TryGetValue(sesn, out rm) || rm.Resource != null || rm.Found != null) return VI_ERROR_INV_OBJECT;
                var pattern = new StringBuilder("^");
                // Characters other than '?' and '*' are escaped and match literally here, so
                // brackets, '+', '|' and parentheses lose the meaning VISA gives them.
                foreach (char c in expr)
                    pattern.Append(c == '?' ? "." : c == '*' ? "*" : Regex.Escape(c.ToString()));
                Regex regex;
                try { regex = new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase); }
                catch (ArgumentException) { return VI_ERROR_INV_EXPR; }
                var found = new Queue<string>(Array.FindAll(Present(), r => regex.IsMatch(r)));
                if (found.Count == 0) return VI_ERROR_RSRC_NFOUND;
                retCnt = found.Count;
                desc.Clear().Append(found.Dequeue());
                findList = Add(new Session { Found = found });
                return VisaConstants.VI_SUCCESS;
            }
        }

        public static int viFindNext(int findList, StringBuilder desc)
        {
            lock (s_lock)
            {
                Session list;
                if (!s_sessions.TryGetValue(findList, out list) || list.Found == null) return VI_ERROR_INV_OBJECT;
                if (list.Found.Count == 0) return VI_ERROR_RSRC_NFOUND;
                desc.Clear().Append(list.Found.Dequeue());
                return VisaConstants.VI_SUCCESS;
            }
        }

        public static int viIn32(int vi, short space, int offset, out int val32)
        {
            lock (s_lock)
            {
                val32 = 0;
                var memory = Memory(vi);
                if (memory == null) return VI_ERROR_INV_OBJECT;
                memory.TryGetValue(Key(space, offset), out val32);
                return VisaConstants.VI_SUCCESS;
            }
        }

        public static int viOut32(int vi, short space, int offset, int val32)
        {
            lock (s_lock)
            {
                var memory = Memory(vi);
                if (memory == null) return VI_ERROR_INV_OBJECT;
                memory[Key(space, offset)] = val32;
                return VisaConstants.VI_SUCCESS;
            }
        }

        /// <summary>
        /// Moves consecutive 64-bit words, each kept as its low word at its offset and its high word 4 bytes above.
        /// </summary>
        static int MoveIn64(int vi, short space, int offset, Span<long> buf64)
        {
            lock (s_lock)
            {
                var memory = Memory(vi);
                if (memory == null) return VI_ERROR_INV_OBJECT;
                for (int i = 0; i < buf64.Length; i++)
                {
                    int low, high;
                    memory.TryGetValue(Key(space, offset + 8L * i), out low);
                    memory.TryGetValue(Key(space, offset + 8L * i + 4), out high);
                    buf64[i] = ((long)high << 32) | (uint)low;
                }
                return VisaConstants.VI_SUCCESS;
            }
        }

        public static int viMoveIn64(int vi, short space, int offset, int length, long[] buf64)
        {
            return MoveIn64(vi, space, offset, new Span<long>(buf64, 0, length));
        }

        public static unsafe int viMoveIn64(int vi, short space, int offset, int length, long* buf64)
        {
            return MoveIn64(vi, space, offset, new Span<long>(buf64, length));
        }

        public static int viMoveOut64(int vi, short space, int offset, int length, long[] buf64)
        {
            lock (s_lock)
            {
                var memory = Memory(vi);
                if (memory == null) return VI_ERROR_INV_OBJECT;
                for (int i = 0; i < length; i++)
                {
                    memory[Key(space, offset + 8L * i)] = (int)buf64[i];
                    memory[Key(space, offset + 8L * i + 4)] = (int)(buf64[i] >> 32);
                }
                return VisaConstants.VI_SUCCESS;
            }
        }

        public static int viMoveOut32(int vi, short space, int offset, int length, int[] buf32)
        {
            lock (s_lock)
            {
                var memory = Memory(vi);
                if (memory == null) return VI_ERROR_INV_OBJECT;
                for (int i = 0; i < length; i++)
                    memory[Key(space, offset + 4L * i)] = buf32[i];
                return VisaConstants.VI_SUCCESS;
            }
        }

        public static int viInstallHandler(int vi, int eventType, viEventHandler handler, int userHandle)
        {
            lock (s_lock)
            {
                Session session;
                if (!s_sessions.TryGetValue(vi, out session)) return VI_ERROR_INV_OBJECT;
                session.Handlers[eventType] = handler;
                return VisaConstants.VI_SUCCESS;
            }
        }

        /// <summary>
        /// The stub removes whatever handler is installed for the event type and ignores the
        /// handler argument, which VISA checks against the installed one.
        /// </summary>
        public static int viUninstallHandler(int vi, int eventType, viEventHandler handler, int userHandle)
        {
            lock (s_lock)
            {
                Session session;
                if (!s_sessions.TryGetValue(vi, out session)) return VI_ERROR_INV_OBJECT;
                session.Handlers.Remove(eventType);
                return VisaConstants.VI_SUCCESS;
            }
        }

        /// <summary>
        /// The stub only checks the session and never raises an event, so installed handlers are
        /// never called, whereas VISA delivers enabled events to them.
        /// </summary>
        public static int viEnableEvent(int vi, int eventType, short mechanism, int context)
        {
            lock (s_lock)
            {
                return s_sessions.ContainsKey(vi) ? VisaConstants.VI_SUCCESS : VI_ERROR_INV_OBJECT;
            }
        }
    }
}
