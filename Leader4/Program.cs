/*
 * Console host that registers for election role-change callbacks, starts the election service,
 * prints each new role, and stops the service after a keypress.
 */
using System;
using LeaderElectionLibrary;

namespace Leader4
{
    class Program : IElectionChangedNotify
    {
        static void Main(string[] args)
        {
            var program = new Program();
            ElectionClient.RegisterNotify(program);
            ElectionClient.StartService();
            // Blocks the main thread so the service keeps running until a key is pressed.
            Console.ReadKey();
            ElectionClient.StopService();
        }

        public void Notify( Role newRole )
        {
            Console.WriteLine( "新角色：" + newRole );
        }
    }
}
