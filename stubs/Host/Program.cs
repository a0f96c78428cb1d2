using System;
using System.IO;

namespace FenreNix.Host
{
    /// <summary>
    /// The app on this machine: reads a user's commands, one a line, from standard input and
    /// prints the screen after each. Options: --dados DIR (the app's data folder), --versao V,
    /// --android-id ID, --numero-serie N (the device facts of IConfig).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var config = new Config
            {
                DiretorioDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fenrenix")
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--dados": config.DiretorioDb = Path.GetFullPath(args[i + 1]); break;
                    case "--versao": config.VersionNumber = args[i + 1]; break;
                    case "--android-id": config.AndroidID = args[i + 1]; break;
                    case "--numero-serie": config.NumeroSerie = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }

            using (var driver = Driver.Start(config))
            {
                Console.Write(driver.Screen());
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "quit")
                        break;
                    Console.WriteLine("> " + line);
                    Console.Write(driver.Run(line));
                }
            }
            return 0;
        }
    }
}
