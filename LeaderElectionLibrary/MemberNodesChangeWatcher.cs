/*
 * Decides this server's role from the member list. On every change it re-arms the children watch;
 * the owner of the lowest member node claims the leader node, and every other server becomes a
 * follower.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZooKeeperNet;

namespace LeaderElectionLibrary
{
    public class MemberNodesChangeWatcher : IWatcher
    {
        private IZooKeeper zk;
        public MemberNodesChangeWatcher(IZooKeeper zk)
        {
            this.zk = zk;
        }
        public void Process(WatchedEvent @event)
        {
            List<string> list;
            try
            {
                list = zk.GetChildren(Config.Zookeeper_MembersPath, ElectionClient.memberNodesChangeWatcher).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }

            // Min compares names as strings. Zero-padded suffixes keep creation order, so
            // "member0000000002" comes before "member0000000010". With an empty list Min returns
            // null, and the server becomes a follower.
            string min = string.Format("{0}/{1}", Config.Zookeeper_MembersPath, list.Min());
            // Leadership is only claimed here; the role changes when LeaderWatcher sees the leader
            // node holding this server's identity.
            if (min == ElectionClient.myPath) ElectionClient.AddSelfAsLeaderNode();
            else
            {
                ElectionClient.RegisterSelfAsFollower();
            }
        }
    }
}
