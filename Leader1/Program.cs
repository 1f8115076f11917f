/*
 * Runs the election service until a key is pressed, printing each new role reported through the
 * registered callback.
 */
using LeaderElectionLibrary;
using System;

namespace Leader1
{
    class Program:IElectionChangedNotify
    {
        static void Main(string[] args)
        {
            Program p = new Program();
            // Registered before StartService so the callback is in place when the service begins.
            ElectionClient.RegisterNotify(p);
            ElectionClient.StartService();
            Console.ReadKey();
            ElectionClient.StopService();
        }

        public void Notify(LeaderElectionLibrary.Role newRole)
        {
            Console.WriteLine("新角色：" + newRole);
        }
    }
}
