// Stand-in for the fingerprint terminal (a device, not rebuilt here): starts StandInTerminal on this
// machine and records a punch for each "punch <user id> [status]" typed on the console.
using System;
using System.Net;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        /// <summary>
        /// Start the stand-in: --address 127.0.0.1 --port 5010 --id 1 are the defaults
        /// </summary>
        public static void Main(string[] args)
        {
            string address  = "127.0.0.1";
            int    port     = 5010;
            string deviceID = "1";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--address": address  = args[i + 1]; break;
                    case "--port":    port     = Int32.Parse(args[i + 1]); break;
                    case "--id":      deviceID = args[i + 1]; break;
                    default: Console.WriteLine("unknown setting " + args[i]); return;
                }
            }

            StandInTerminal terminal = new StandInTerminal(IPAddress.Parse(address), port, deviceID);
            terminal.Start();
            Console.WriteLine("stand-in terminal " + deviceID + " listening on " + address + ":" + port + "; type: punch <user id> [status]");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int status = 0;
                if (words.Length >= 2 && words[0] == "punch" && (words.Length == 2 || Int32.TryParse(words[2], out status)))
                {
                    terminal.Punch(words[1], status);
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("usage: punch <user id> [status]");
                }
            }
            // No console input left (started in the background): keep serving
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
