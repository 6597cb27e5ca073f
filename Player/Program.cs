// The start: `dotnet run --project Player [--data DIR] [--scene pilot] [COMMAND-FILE] [-- other arguments]`.
// Commands come one a line from standard input, or from the file named as the argument.
using System;
using System.IO;

namespace QuariRen.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataPath = Path.Combine(Path.GetTempPath(), "quariren-player");
            string commandFile = null, scene = "slice";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) dataPath = args[++i];
                else if (args[i] == "--scene" && i + 1 < args.Length) scene = args[++i];
                else if (args[i].StartsWith("-", StringComparison.Ordinal)) i++;
                else if (commandFile == null) commandFile = args[i];
            }

            var player = new SlicePlayer(dataPath, scene);
            player.Frames(1);
            TextReader input = commandFile != null ? new StreamReader(commandFile) : Console.In;
            string line;
            while (!player.Quit && (line = input.ReadLine()) != null)
            {
                try { player.Run(line, Console.Out); }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("bad command: " + e.Message);
                }
            }
            return 0;
        }
    }
}
