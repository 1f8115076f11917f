/*
 * Ensures the persistent ZooKeeper path /root/election/demoapp/members exists on a local server,
 * creating each missing level with no data and an open ACL.
 */
using System;
using ZooKeeperNet;

namespace ZookeeperInit
{
    internal class Program
    {
        private static void Main(string[] args)
        {

            const string connectString = "127.0.0.1:2181";
            // The session timeout is one hour, and no watcher is registered.
            var zookeeper = new ZooKeeper(connectString, new TimeSpan(1, 0, 0), null);
            System.Threading.Thread.Sleep(1000);
            // Levels are created parent first because ZooKeeper refuses to create a node whose
            // parent is missing.
            if (zookeeper.Exists(@"/root", false) == null)
                zookeeper.Create(@"/root",null, Ids.OPEN_ACL_UNSAFE, CreateMode.Persistent);
            if (zookeeper.Exists(@"/root/election", false) == null)
                zookeeper.Create(@"/root/election", null, Ids.OPEN_ACL_UNSAFE, CreateMode.Persistent);
            if (zookeeper.Exists(@"/root/election/demoapp", false) == null)
                zookeeper.Create(@"/root/election/demoapp", null, Ids.OPEN_ACL_UNSAFE, CreateMode.Persistent);
            if (zookeeper.Exists(@"/root/election/demoapp/members", false) == null)
                zookeeper.Create(@"/root/election/demoapp/members", null, Ids.OPEN_ACL_UNSAFE, CreateMode.Persistent);
            Console.WriteLine("done.");
            // Keeps the console open until a key is pressed.
            Console.ReadKey();
        }
    }
}
