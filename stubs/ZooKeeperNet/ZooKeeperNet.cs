// Stand-in for the ZooKeeperNet client library, which no package registry here serves: only the
// members this project calls, each handed on through P/Invoke to the ZooKeeper C client of
// Debian's libzookeeper-mt2, which talks to the real ZooKeeper server.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Org.Apache.Zookeeper.Data;

namespace Org.Apache.Zookeeper.Data
{
    public class Stat
    {
    }
}

namespace ZooKeeperNet
{
    public interface IWatcher
    {
        void Process(WatchedEvent @event);
    }

    // The C client's event numbers; None is a change of the session's state.
    public enum EventType { None = -1, NodeCreated = 1, NodeDeleted = 2, NodeDataChanged = 3, NodeChildrenChanged = 4 }

    public class WatchedEvent
    {
        public WatchedEvent(EventType type) { Type = type; }
        public EventType Type { get; private set; }
    }

    // The C client's creation flags.
    public enum CreateMode { Persistent = 0, Ephemeral = 1, EphemeralSequential = 3 }

    public static class Ids
    {
        public static readonly IntPtr OPEN_ACL_UNSAFE = NativeLibrary.GetExport(NativeLibrary.Load(ZooKeeper.Lib), "ZOO_OPEN_ACL_UNSAFE");
    }

    public static class ZooKeeperEx
    {
        public static byte[] GetBytes(string s) { return Encoding.UTF8.GetBytes(s); }
    }

    public interface IZooKeeper : IDisposable
    {
        ZooKeeper.States State { get; }
        Stat Exists(string path, IWatcher watcher);
        Stat Exists(string path, bool watch);
        IEnumerable<string> GetChildren(string path, IWatcher watcher);
        byte[] GetData(string path, bool watch, Stat stat);
        string Create(string path, byte[] data, IntPtr acl, CreateMode createMode);
        void Delete(string path, int version);
    }

    public class ZooKeeper : IZooKeeper
    {
        internal const string Lib = "libzookeeper_mt.so.2";
        private const int ZNONODE = -101;

        // The C client's session states; it reports 0 between a failed connection and the next try.
        public enum States { DISCONNECTED = 0, CONNECTING = 1, ASSOCIATING = 2, CONNECTED = 3, CONNECTEDREADONLY = 5, CLOSED = -112, AUTH_FAILED = -113, NOT_CONNECTED = 999 }

        private delegate void WatcherFn(IntPtr zh, int type, int state, IntPtr path, IntPtr context);
        // Held in static fields, so the function pointer the C client keeps is never collected.
        private static readonly WatcherFn dispatch = Dispatch;
        private static readonly IntPtr dispatchPtr = Marshal.GetFunctionPointerForDelegate(dispatch);
        // A watcher's context is its place here plus one, the same each time it is set: the C client
        // keeps each function and context once on a path, so a watch set twice fires once.
        private static readonly List<IWatcher> watchers = new List<IWatcher>();
        private readonly IntPtr zh;

        static ZooKeeper() { zoo_set_debug_level(0); } // 0 silences the C client's own log

        public ZooKeeper(string connectString, TimeSpan sessionTimeout, IWatcher watcher)
        {
            zh = zookeeper_init(connectString, dispatchPtr, (int)sessionTimeout.TotalMilliseconds, IntPtr.Zero, Context(watcher), 0);
            if (zh == IntPtr.Zero) throw new Exception("zookeeper_init failed: " + connectString);
        }

        public States State { get { return (States)zoo_state(zh); } }

        public Stat Exists(string path, IWatcher watcher)
        {
            return Found(zoo_wexists(zh, path, Function(watcher), Context(watcher), new byte[StatSize]), path);
        }

        public Stat Exists(string path, bool watch)
        {
            return Found(zoo_exists(zh, path, watch ? 1 : 0, new byte[StatSize]), path);
        }

        public IEnumerable<string> GetChildren(string path, IWatcher watcher)
        {
            var children = new StringVector();
            Check(zoo_wget_children(zh, path, Function(watcher), Context(watcher), ref children), "getChildren", path);
            var names = new List<string>();
            for (int i = 0; i < children.count; i++)
                names.Add(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(children.data, i * IntPtr.Size)));
            deallocate_String_vector(ref children);
            return names;
        }

        public byte[] GetData(string path, bool watch, Stat stat)
        {
            var buffer = new byte[1024 * 1024]; // the server's largest node
            int length = buffer.Length;
            Check(zoo_get(zh, path, watch ? 1 : 0, buffer, ref length, new byte[StatSize]), "getData", path);
            return length < 0 ? null : buffer.AsSpan(0, length).ToArray();
        }

        public string Create(string path, byte[] data, IntPtr acl, CreateMode createMode)
        {
            // Room for the path, a ten-digit sequence suffix and the closing zero.
            var created = new byte[Encoding.UTF8.GetByteCount(path) + 11];
            Check(zoo_create(zh, path, data, data == null ? -1 : data.Length, acl, (int)createMode, created, created.Length), "create", path);
            return Encoding.UTF8.GetString(created, 0, Array.IndexOf(created, (byte)0));
        }

        public void Delete(string path, int version)
        {
            Check(zoo_delete(zh, path, version), "delete", path);
        }

        public void Dispose()
        {
            zookeeper_close(zh);
        }

        private static IntPtr Function(IWatcher watcher) { return watcher == null ? IntPtr.Zero : dispatchPtr; }

        private static IntPtr Context(IWatcher watcher)
        {
            if (watcher == null) return IntPtr.Zero;
            lock (watchers)
            {
                int place = watchers.IndexOf(watcher);
                if (place < 0) { watchers.Add(watcher); place = watchers.Count - 1; }
                return (IntPtr)(place + 1);
            }
        }

        // Runs on the C client's thread; an exception must not cross into it.
        private static void Dispatch(IntPtr zh, int type, int state, IntPtr path, IntPtr context)
        {
            if (context == IntPtr.Zero) return;
            IWatcher watcher;
            lock (watchers) watcher = watchers[(int)context - 1];
            try { watcher.Process(new WatchedEvent((EventType)type)); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
        }

        private static Stat Found(int rc, string path)
        {
            if (rc == ZNONODE) return null;
            Check(rc, "exists", path);
            return new Stat();
        }

        private static void Check(int rc, string operation, string path)
        {
            if (rc != 0) throw new Exception(operation + " " + path + ": " + Marshal.PtrToStringUTF8(zerror(rc)));
        }

        private const int StatSize = 128; // room for the C client's struct Stat (72 bytes)

        [StructLayout(LayoutKind.Sequential)]
        private struct StringVector { public int count; public IntPtr data; }

        [DllImport(Lib)] private static extern void zoo_set_debug_level(int level);
        [DllImport(Lib)] private static extern IntPtr zookeeper_init(string host, IntPtr fn, int recvTimeout, IntPtr clientId, IntPtr context, int flags);
        [DllImport(Lib)] private static extern int zoo_state(IntPtr zh);
        [DllImport(Lib)] private static extern int zoo_wexists(IntPtr zh, string path, IntPtr watcher, IntPtr watcherCtx, byte[] stat);
        [DllImport(Lib)] private static extern int zoo_exists(IntPtr zh, string path, int watch, byte[] stat);
        [DllImport(Lib)] private static extern int zoo_wget_children(IntPtr zh, string path, IntPtr watcher, IntPtr watcherCtx, ref StringVector strings);
        [DllImport(Lib)] private static extern void deallocate_String_vector(ref StringVector strings);
        [DllImport(Lib)] private static extern int zoo_get(IntPtr zh, string path, int watch, byte[] buffer, ref int bufferLen, byte[] stat);
        [DllImport(Lib)] private static extern int zoo_create(IntPtr zh, string path, byte[] value, int valueLen, IntPtr acl, int mode, byte[] pathBuffer, int pathBufferLen);
        [DllImport(Lib)] private static extern int zoo_delete(IntPtr zh, string path, int version);
        [DllImport(Lib)] private static extern int zookeeper_close(IntPtr zh);
        [DllImport(Lib)] private static extern IntPtr zerror(int code);
    }
}
