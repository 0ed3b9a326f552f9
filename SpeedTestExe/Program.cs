/*
 * Hosts a SpeedTest service from the console: the port comes from the first argument when it
 * parses as an integer, otherwise 49986 is used. After starting the service, it reads commands
 * line by line, case-insensitively, printing state or config or clearing the screen. Quitting or
 * reaching end of input closes the debug file and then stops the service.
 */
using System;
using SpeedTestDll;

namespace SpeedTestExe
{
    public class Program
    {
        public static void Main(string[] args)
        {
            SpeedTest st = null;
            int port = 49986;
            string msg = "Type 'Q' to quit, 'S' for server state, 'C' for current config, 'L' clear console, 'Q' quit.";
            if (args.Length > 0)
            {
                Console.WriteLine("Found argument, assuming port number.");
                // A failed parse such as "abc" leaves port at 0, so this branch passes the literal
                // 49986 instead of port.
                if (Int32.TryParse(args[0], out port))
                {
                    Console.WriteLine($"Using port number: {port}");
                    st = new SpeedTest(port, "NorvotecSpeedTest Service");
                }
                else
                {
                    Console.WriteLine($"Using default port number: {49986}");
                    st = new SpeedTest(49986, "NorvotecSpeedTest Service");
                }
            }
            else
            {
                Console.WriteLine($"Found NO arguments, using default port number: {49986}");
                st = new SpeedTest(49986, "NorvotecSpeedTest Service");
            }

            st.Start();

            Console.WriteLine(msg);
            var line = Console.ReadLine();
            // ReadLine returns null when input ends, such as on redirected stdin, which ends the
            // loop just like typing q.
            while (line != null && line.ToLower() != "q")
            {
                if (line != null)
                {
                    if (line.ToLower() == "s")
                    {
                        st.PrintState();
                    }
                    else if (line.ToLower() == "c")
                        st.PrintConfig();
                    else if (line.ToLower() == "l")
                        Console.Clear();
                }
                Console.WriteLine(msg);
                line = Console.ReadLine();
            }
            // The debug file is closed before Stop, matching the order used on every exit from the
            // loop.
            st.CloseDebugFile();
            st.Stop();
        }
    }
}
