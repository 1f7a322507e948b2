// Stand-in for the Unity player: `mobile` or `desktop [link]` loads that app's scene, runs the frame
// loop and takes the console's commands from standard input (a terminal or a pipe) until `quit` or its end.
// `open URL` stands in for the user's browser: it follows a link that an email or a page gave
// (email verification, password reset, a signing link) against the same data folder.
using System;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var scene = args.Length > 0 ? args[0] : "";
            if (scene == "open" && args.Length > 1)
            {
                Scenes.RuntimeInitialize(RuntimeInitializeLoadType.AfterSceneLoad, false);
                if (!Firebase.Auth.FirebaseAuth.FollowLink(args[1])) Application.OpenURL(args[1]);
                return 0;
            }
            if (scene != "mobile" && scene != "desktop")
            {
                Console.Error.WriteLine("usage: Player mobile | desktop [link] | open URL");
                return 2;
            }
            if (args.Length > 1) Branch.StartLink = args[1];
            var machine = Scenes.Load(scene);
            FrameLoop.RunUntilIdle();
            Console.Write(PlayerConsole.Status(machine));
            string line;
            while (!FrameLoop.QuitRequested && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Console.Write(PlayerConsole.Run(line, machine));
            }
            if (!FrameLoop.QuitRequested) FrameLoop.Quit();
            return 0;
        }
    }
}
