/*
 * Registers itself for election callbacks, runs the election service until a key is pressed, and
 * prints each new role it is notified of.
 */
using System;

namespace Leader3
{
    class Program : LeaderElectionLibrary.IElectionChangedNotify
    {
        static void Main(string[] args)
        {
            Program p = new Program();
            LeaderElectionLibrary.ElectionClient.RegisterNotify(p);    //注册 Program为选举回调类型
            LeaderElectionLibrary.ElectionClient.StartService();       //启动选举服务

            // Blocks Main until a key is pressed, so the service keeps running until then.
            Console.ReadKey();
            LeaderElectionLibrary.ElectionClient.StopService();
        }

        //选举完成通知，参数是 最终选举出来的角色类型
        public void Notify(LeaderElectionLibrary.Role newRole)
        {
            Console.WriteLine("新角色：" + newRole);
        }
    }
}
