/*
 * Runs an IndexManager as the process's service through ServiceBase.Run.
 */
using System.ServiceProcess;

namespace QuameZa
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new IndexManager());
        }
    }
}
