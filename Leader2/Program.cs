using System;
using LeaderElectionLibrary;

namespace Leader2
{
    class Program : IElectionChangedNotify
    {
        static void Main(string[] args)
        {
            Program p = new Program();
            // Registering before StartService lets any role change reported once the service runs
            // reach Notify.
            ElectionClient.RegisterNotify(p);
            ElectionClient.StartService();
            // Blocks until a key press, keeping the service running before StopService.
            Console.ReadKey();
            ElectionClient.StopService();
        }

        public void Notify(Role newRole)
        {
            Console.WriteLine("新角色：" + newRole);
        }
    }
}
