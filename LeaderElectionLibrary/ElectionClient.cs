/*
 * Runs one server's part in a ZooKeeper leader election through static state shared with the two
 * watchers. StartService connects, arms the member-list and leader-node watches, creates this
 * server's ephemeral sequential member node and runs the member check once. After that the
 * watchers call AddSelfAsLeaderNode and the RegisterSelfAs methods. Registered listeners hear
 * about a role only when CurrentRole actually changes.
 */
using Org.Apache.Zookeeper.Data;
using System;
using System.Collections.Generic;
using ZooKeeperNet;
using System.Threading;

namespace LeaderElectionLibrary
{
    public class ElectionClient
    {
        private static IZooKeeper zk;
        private static List<IElectionChangedNotify> notifyObjects = new List<IElectionChangedNotify>();
        /// <summary>
        /// The watchers re-arm their watches through these fields, so both must be set before the
        /// first watch is placed.
        /// </summary>
        public static LeaderWatcher leaderWatcher;
        public static MemberNodesChangeWatcher memberNodesChangeWatcher;
        /// <summary>
        /// Full path returned by Create, such as the members path plus "/member0000000003". It is
        /// compared with the lowest child to decide who leads.
        /// </summary>
        public static string myPath = string.Empty;
        public static Role CurrentRole = Role.UnSpecified;

        private static object lk = new object();

        public static void RegisterNotify(IElectionChangedNotify notifyObj)
        {
            // Contains uses Equals, so the same listener is kept only once.
            if (notifyObjects.Contains(notifyObj)) return;
            notifyObjects.Add(notifyObj);
        }
        public static void StartService()
        {
            // The session timeout is 3 seconds. The constructor returns before the session is up,
            // so the loop below polls every 500 ms.
            zk = new ZooKeeper(Config.Zookeeper, new TimeSpan(0, 0, 0, 3), null);
            //如果没有完成连接，那么就等待一段时间，以免出现会话超时而报错
            while (zk.State != ZooKeeper.States.CONNECTED)
            {
                Console.WriteLine("zookeeper正在连接，请稍等。" + zk.State);
                Thread.Sleep(500);
            }
            Console.WriteLine("zookeeper连接成功。" + zk.State);

            memberNodesChangeWatcher = new MemberNodesChangeWatcher(zk);
            leaderWatcher = new LeaderWatcher(zk);
            zk.GetChildren(Config.Zookeeper_MembersPath, memberNodesChangeWatcher);
            zk.Exists(Config.Zookeeper_LeaderPath, leaderWatcher);
            myPath = zk.Create(Config.Zookeeper_MembersPath + "/member", ZooKeeperEx.GetBytes(Config.ServerIdentity), Ids.OPEN_ACL_UNSAFE, CreateMode.EphemeralSequential);
            // Runs the leader check once directly instead of waiting for a watch event. The null
            // event is never read.
            memberNodesChangeWatcher.Process(null);
        }

        public static void StopService()
        {
            try
            {
                zk.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public static void AddSelfAsLeaderNode()
        {
            lock (lk)
            {
                // Version -1 deletes whatever leader node exists. This server's node then replaces
                // it and, being ephemeral, disappears when this session ends.
                if (zk.Exists(Config.Zookeeper_LeaderPath, false) != null) zk.Delete(Config.Zookeeper_LeaderPath, -1);
                zk.Create(Config.Zookeeper_LeaderPath, ZooKeeperEx.GetBytes(Config.ServerIdentity), Ids.OPEN_ACL_UNSAFE, CreateMode.Ephemeral);
            }
        }
        public static void RegisterSelfAsFollower()
        {
            bool isChanged = false;
            // Repeated calls for the same role change nothing and notify no one.
            if (CurrentRole != Role.Follower) isChanged = true;
            CurrentRole = Role.Follower;
            if (isChanged) Notify();
        }
        public static void RegisterSelfAsLeader()
        {
            bool isChanged = false;
            if (CurrentRole != Role.Leader) isChanged = true;
            CurrentRole = Role.Leader;
            if (isChanged) Notify();
        }
        private static void Notify()
        {
            // Listeners run one after another in registration order on the calling thread, and
            // null entries are skipped.
            foreach (var o in notifyObjects)
            {
                if (o != null)
                {
                    o.Notify(CurrentRole);
                }
            }
        }
    }
}
