using System;
using UnityEngine;

/// <summary>
/// Launches the game as the engine does: loads the first scene and runs the frame loop. Nothing is
/// drawn, so at the end it prints what the game's visible UI texts show.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int frames = -1;
        for (int i = 0; i < args.Length - 1; i++) {
            if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
        }

        GameScenes.Launch();
        for (int n = 0; frames < 0 || n < frames; n++) {
            if (EngineLoop.quitRequested) break;
            EngineLoop.RunFrame();
        }

        foreach (var line in GameScenes.VisibleTexts()) Console.WriteLine(line);
        return Debug.exceptionCount == 0 ? 0 : 1;
    }
}
