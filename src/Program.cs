/*
 * Starts the OWIN web host with StartUp at the configured address and keeps it running by sleeping
 * forever.
 */
using Microsoft.Owin.Hosting;
using System;
using System.Threading;

namespace PkcsApp
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.OpenStandardInput();
            using (WebApp.Start<StartUp>(Config.baseAddress))
            {
                while (true)
                {
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
