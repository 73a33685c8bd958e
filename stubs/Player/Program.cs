// Stand-in for the Unity player: loads the game, runs its [RuntimeInitializeOnLoadMethod] start and
// then its frames, driven by commands from a script and then standard input.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;

namespace TorreTor.Player
{
    /// <summary>
    /// Unlike the Unity player, which takes -screen-width and -screen-height, this one reads --size
    /// WxH and --data, and treats any other argument as a script run before standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int width = 1920, height = 1080;
            string data = Application.DefaultDataPath(), script = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--size":
                        string[] size = args[++i].Split('x');
                        width = int.Parse(size[0]);
                        height = int.Parse(size[1]);
                        break;
                    case "--data": data = args[++i]; break;
                    default: script = args[i]; break;
                }
            }

            Engine.Boot(Assembly.Load("TorreTor"), data, width, height);
            var driver = new Driver(Console.Out);
            driver.Frames(1);
            Console.Out.WriteLine("TorreTor started; data in " + Application.persistentDataPath + ". Type commands (screen, click TEXT, scene, quit …).");
            if (script != null)
                foreach (string line in File.ReadAllLines(script))
                {
                    driver.Run(line);
                    if (driver.Quit) return 0;
                }
            string input;
            while (!driver.Quit && (input = Console.In.ReadLine()) != null) driver.Run(input);
            return 0;
        }
    }
}
