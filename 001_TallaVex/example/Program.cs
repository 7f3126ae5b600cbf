// Start of 001_TallaVex: builds the scene (ExampleScene), then runs frames at a steady rate until
// standard input ends, printing the on-screen texts when they change, and quits as the game does.
// Optional argument: the control server's port.
using System;
using System.Collections.Generic;
using System.Threading;
using TallaVex;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            ControlClient.PORT = int.Parse(args[0]);
        }
        ExampleScene scene = ExampleScene.Build();

        bool inputEnded = false;
        new Thread(() =>
        {
            while (Console.ReadLine() != null) { }
            inputEnded = true;
        }) { IsBackground = true }.Start();

        var shown = new HashSet<string>();
        while (!Volatile.Read(ref inputEnded))
        {
            EngineLoop.Step(0.02f);
            List<string> texts = scene.Texts();
            foreach (string text in texts)
            {
                if (shown.Add(text))
                {
                    Console.WriteLine(text);
                }
            }
            shown.IntersectWith(texts);
            Thread.Sleep(20);
        }

        // The game quits: RunManager.OnApplicationQuit (and the plug-in's patch on it) runs.
        EngineLoop.Quit();
    }
}
