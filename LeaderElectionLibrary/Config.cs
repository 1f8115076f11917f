/*
 * Reads the ZooKeeper connection string, the member and leader node paths and this server's
 * identity from appSettings; a missing key gives null.
 */
using System.Configuration;

namespace LeaderElectionLibrary
{
    /// <summary>
    /// Nothing is cached here, so every property access goes back to AppSettings.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// zookeeper的连接地址
        /// </summary>
        public static string Zookeeper { get { return ConfigurationManager.AppSettings["LeaderElection_Zookeeper"]; } }
        /// <summary>
        /// 成员节点的路径
        /// </summary>
        public static string Zookeeper_MembersPath { get { return ConfigurationManager.AppSettings["LeaderElection_Zookeeper_MembersPath"]; } }
        /// <summary>
        /// Leader节点的路径
        /// </summary>
        public static string Zookeeper_LeaderPath { get { return ConfigurationManager.AppSettings["LeaderElection_Zookeeper_LeaderPath"]; } }
        /// <summary>
        /// 服务器的标志
        /// </summary>
        public static string ServerIdentity { get { return ConfigurationManager.AppSettings["LeaderElection_ServerIdentity"]; } }
    }
}
