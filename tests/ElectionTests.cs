/*
 * Runs the election library against a live ZooKeeper server, with each test's instance collecting
 * the roles ElectionClient reports through Notify. Other participants are separate sessions from
 * Connect that create ephemeral member nodes and, in one test, the leader node. Closing such a
 * session is how a participant leaves. ZookeeperInit runs as a child process to build the members
 * path. All tests share the static ElectionClient, so some of them set CurrentRole first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using ZooKeeperNet;

// One ZooKeeper tree and one static ElectionClient: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeaderElectionLibrary.Tests
{
    public class ElectionTests : IElectionChangedNotify
    {
        private const string MembersPath = "/root/election/demoapp/members";
        /// <summary>
        /// Every role reported through Notify, in order; xunit makes a new instance for each test,
        /// so each test starts with an empty list.
        /// </summary>
        private readonly List<Role> roles = new List<Role>();

        void IElectionChangedNotify.Notify(Role newRole)
        {
            lock (roles) roles.Add(newRole);
        }

        // Runs the built ZookeeperInit; with standard input redirected its closing ReadKey throws
        // after the work is done.
        private static string RunZookeeperInit()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ZookeeperInit.dll"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot stall
                // the child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Another participant's session, made with the client directly.
        private static IZooKeeper Connect()
        {
            var zk = new ZooKeeper(Config.Zookeeper, TimeSpan.FromSeconds(3), null);
            while (zk.State != ZooKeeper.States.CONNECTED) Thread.Sleep(50);
            // Returned only once the poll above sees CONNECTED, so the calls that follow run on an
            // established session.
            return zk;
        }

        private static void JoinAsOther(IZooKeeper other)
        {
            // EphemeralSequential appends a ten-digit sequence number to "member", and the node
            // vanishes when this session closes.
            other.Create(MembersPath + "/member", ZooKeeperEx.GetBytes("Other"), Ids.OPEN_ACL_UNSAFE, CreateMode.EphemeralSequential);
        }

        [Fact]
        public void ZookeeperInitCreatesTheMembersPathAndRunsAgainOverIt()
        {
            using (var zk = Connect())
            {
                // Deepest path first, because ZooKeeper will not delete a node that still has
                // children; version -1 matches any version.
                foreach (var path in new[] { MembersPath, "/root/election/demoapp", "/root/election", "/root" })
                    if (zk.Exists(path, false) != null) zk.Delete(path, -1);

                Assert.Equal("done.", RunZookeeperInit().Trim());
                Assert.NotNull(zk.Exists(MembersPath, false));
                // A second run over the existing tree must also end with "done.".
                Assert.Equal("done.", RunZookeeperInit().Trim());
            }
        }

        [Fact]
        public void JoiningAfterAnEarlierMemberIsToldFollowerOnce()
        {
            RunZookeeperInit();
            ElectionClient.CurrentRole = Role.UnSpecified; // as in a Leader program's new process
            using (var other = Connect())
            {
                JoinAsOther(other);
                // Registered twice, yet the assertion below expects a single Follower notice.
                ElectionClient.RegisterNotify(this);
                ElectionClient.RegisterNotify(this);
                ElectionClient.StartService();
                // Gives the client a second to see the earlier member and report its role.
                Thread.Sleep(1000);
                ElectionClient.StopService();
            }
            Assert.Equal(new[] { Role.Follower }, roles);
        }

        [Fact]
        public void TheLeaderStaysLeaderWhenTheMemberListCannotBeRead()
        {
            ElectionClient.CurrentRole = Role.Leader;
            ElectionClient.RegisterNotify(this);
            // Nothing listens on port 1, so reading the members fails with a connection loss.
            using (var unreachable = new ZooKeeper("127.0.0.1:1", TimeSpan.FromSeconds(3), null))
                new MemberNodesChangeWatcher(unreachable).Process(null);
            // The failed read must leave the role unchanged and send no notice.
            Assert.Equal(Role.Leader, ElectionClient.CurrentRole);
            Assert.Empty(roles);
        }

        [Fact]
        public void NextMemberIsToldLeaderWhenTheLeaderLeaves()
        {
            RunZookeeperInit();
            ElectionClient.RegisterNotify(this);
            // The server sends the leader node's and the member node's deletions in either order,
            // changing with the member node's number: enough hand-overs see both.
            for (int round = 0; round < 10; round++)
            {
                // Not in a using block, because disposing it mid-round is the hand-over.
                var other = Connect();
                JoinAsOther(other);
                other.Create(Config.Zookeeper_LeaderPath, ZooKeeperEx.GetBytes("Other"), Ids.OPEN_ACL_UNSAFE, CreateMode.Ephemeral);
                ElectionClient.StartService();
                Assert.Equal(Role.Follower, ElectionClient.CurrentRole);

                // Closing the session removes its ephemeral leader and member nodes.
                other.Dispose();
                // Waits up to 100 × 50 ms, five seconds, for the client to become Leader.
                for (int i = 0; i < 100 && ElectionClient.CurrentRole != Role.Leader; i++) Thread.Sleep(50);
                ElectionClient.StopService();
                Assert.True(roles.Contains(Role.Leader), "round " + round);
                // Cleared so that the next round's check sees only that round's notices.
                roles.Clear();
            }
        }
    }
}
