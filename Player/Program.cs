// The start: registers the scenes, loads the setup scene and runs frames, reading the user's input lines from
// standard input (see README.md for the lines it takes).
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        // The window-title stand-in (stubs/User32): the program's window opens under the product name.
        [DllImport("user32")]
        static extern void SetProgramWindowTitle(string title);

        public static int Main(string[] args)
        {
            SetProgramWindowTitle(Application.productName);
            Scenes.Register();
            Engine.LoadScene(Scenes.Setup);
            var host = new Host();
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            int frame = 0;
            while (!Engine.HasQuit)
            {
                Engine.Frame();
                frame++;
                string line;
                if (host.Waiting) host.Tick();
                else if (lines.TryTake(out line)) host.Execute(line);
                else if (lines.IsCompleted && frame % 30 == 0) Engine.Quit();
                Thread.Sleep(10);
            }
            return 0;
        }
    }
}
