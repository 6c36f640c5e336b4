// Stand-in for an ADAM-6000 Ethernet I/O module: serves ModuleServer on 127.0.0.1 and takes typed
// commands that open and close its inputs.
using System;

namespace AdamModule
{
    class Program
    {
        /// <summary>
        /// Arguments: model (e.g. ADAM-6050) and port (0: any free port).
        /// </summary>
        static void Main(string[] args)
        {
            ModuleServer server = new ModuleServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine(args[0] + " listening on 127.0.0.1:" + server.Port);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int input;
                if (words.Length == 3 && int.TryParse(words[1], out input) && input >= 1 && input <= 16 &&
                    (words[2] == "0" || words[2] == "1") && (words[0] == "in" || words[0] == "inv"))
                {
                    if (words[0] == "in")
                    {
                        server.SetInput(input, words[2] == "1");
                    }
                    else
                    {
                        server.SetInverted(input, words[2] == "1");
                    }
                }
                else
                {
                    Console.WriteLine("not understood: " + line + " (in N 0|1, inv N 0|1, quit)");
                }
            }
            server.Stop();
        }
    }
}
