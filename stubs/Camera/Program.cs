// Stand-in for an IP camera: Camera <address> <user> <password> answers RTSP on <address>:554
// (port 554 needs root) until the process is ended.
using System;
using System.Threading;

namespace Camera
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Camera <address> <user> <password>");
                return 2;
            }
            new CameraServer(args[0], args[1], args[2]).Start();
            Console.WriteLine("camera: listening on {0}:554", args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
