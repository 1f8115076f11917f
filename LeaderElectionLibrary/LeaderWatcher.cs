/*
 * Watches the leader node. Each time it fires, it re-arms the watch and checks whether the node's
 * data names this server; if so, the shared client state switches to leader. Errors are written to
 * the console and end the check.
 */
using System;
using System.Text;
using ZooKeeperNet;

namespace LeaderElectionLibrary
{
    public class LeaderWatcher : IWatcher
    {
        private IZooKeeper zk;
        public LeaderWatcher(IZooKeeper zk)
        {
            this.zk = zk;
        }
        public void Process(WatchedEvent @event)
        {
            Org.Apache.Zookeeper.Data.Stat leaderStat;
            try
            {
                // ZooKeeper watches fire once, so this Exists call both reads the node and arms
                // the next watch with the shared instance.
                leaderStat = zk.Exists(Config.Zookeeper_LeaderPath, ElectionClient.leaderWatcher);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }
            //当leader节点存在时（它可能在重设监视之前就已被创建，不会再有NodeCreated事件），检查下leader是不是自己，如果是，就注册为leader
            if (leaderStat != null)
            {
                var stat = new Org.Apache.Zookeeper.Data.Stat();
                byte[] data = null;
                try
                {
                    data = zk.GetData(Config.Zookeeper_LeaderPath, false, stat);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                // A failed read leaves data null and the role unchanged.
                if (data == null) return;
                // The identity is decoded with the system default encoding and compared as text
                // with ServerIdentity.
                string leaderServerIdentity = Encoding.Default.GetString(data);
                if (leaderServerIdentity == Config.ServerIdentity)
                    ElectionClient.RegisterSelfAsLeader();
            }
        }
    }
}
