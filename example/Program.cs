using System;
using Magic.Packages.MelraDex.Runtime.Loading;
using UnityEngine;

namespace MelraDexExample
{
    /// <summary>
    /// Starts the game's loading system on the Unity stand-in, then runs each line of standard input as a debug
    /// console command, stepping frames until loading is idle again.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            if (!GameHost.Boot())
            {
                Console.WriteLine("The loading system did not start.");
                return 1;
            }
            GameHost.StepUntilIdle();
            Console.WriteLine(UnityEngine.Object.FindObjectOfType<LoadDoneFeedback>().status.text);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                CUDLR.Console.Run(line);
                GameHost.StepUntilIdle();
            }
            return 0;
        }
    }
}
