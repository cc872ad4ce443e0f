/*
 * The entry point passes one service instance to ServiceBase.Run, which blocks while the service
 * runs.
 */
using System.ServiceProcess;

namespace IntegrateEmisWebService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new IntegrateEmisWebService()
            });
        }
    }
}
