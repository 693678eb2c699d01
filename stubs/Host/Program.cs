// Start program (stubs/Host): reads commands from standard input, one a line, and prints what each printed.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var stdout = Console.Out;
            Game game;
            try { game = Game.Start(args.Length > 0 ? args[0] : null); }
            catch (Exception e) { stdout.WriteLine("start failed: " + e); return 1; }
            string line;
            while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
            {
                string output;
                try { output = game.Execute(line); }
                catch (Exception e) { output = "error: " + e; }
                if (output.Length > 0) stdout.WriteLine(output);
            }
            UnityEngine.EngineLoop.Quit();
            stdout.Flush();
            return 0;
        }
    }
}
