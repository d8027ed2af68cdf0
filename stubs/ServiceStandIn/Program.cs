// Starts the stand-in for the remote service: mono ServiceStandIn.exe <url> <folder>
using System;
using System.Threading;

namespace ServiceStandIn
{
    /// <summary>
    /// Runs the service from its two arguments, then blocks forever.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: ServiceStandIn.exe <url> <carpeta>");
                Environment.Exit(2);
            }
            new StandInService(args[0], args[1]).Start();
            Console.WriteLine("Servicio en " + args[0] + ", archivos en " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
