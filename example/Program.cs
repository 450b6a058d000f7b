// The host's part: BepInEx loads the plug-in, then the game opens a host session on a moon and runs its frames.
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "MineCompany.dll"));
GameSession.StartHost();
GameSession.LoadMoon("Experimentation");
EngineDriver.Run(5f);
GameSession.EndDay();
Console.WriteLine($"Ran {Time.frameCount} frames, {Time.time:0.0} s of game time, {EngineDriver.Exceptions.Count} exceptions.");
