/*
 * Shared harness for every test class. It redirects the BepInEx config and ES3 saves into a temp
 * folder for the process, writes a few small PNG textures into the build's assets folder, and
 * loads MineCompany.dll through the BepInEx chainloader. It then hands out host sessions, held
 * items and frame stepping. The assembly attribute turns off xUnit parallelism, because every test
 * drives the same static GameSession and local player.
 */
using System;
using System.IO;
using System.IO.Compression;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using MineCompany.World;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MineCompany.Tests;

/// Starts the plug-in once per run the way BepInEx does, with a few small textures of the tests' own beside it,
/// then opens a new host session for each test, as the example does.
internal static class Host
{
    /// <summary>
    /// The process id keeps separate test runs from writing into the same temp folder.
    /// </summary>
    internal static readonly string Temp = Path.Combine(Path.GetTempPath(), "minecompany-tests-" + Environment.ProcessId);
    internal static string Assets => Path.Combine(AppContext.BaseDirectory, "assets");
    internal static McPlugin Plugin { get; private set; }

    internal static PlayerControllerB Session(string moon = "Experimentation")
    {
        // Plugin stays set after the first Start, so later sessions skip loading.
        if (Plugin == null) Start();
        GameSession.StartHost();
        // Passing null skips the moon and leaves the caller to load one, as the mob tests do with
        // a fixed map.
        if (moon != null) GameSession.LoadMoon(moon);
        return GameSession.LocalPlayer;
    }

    internal static void Start()
    {
        // Both paths are set before the plug-in loads, so its config file and saves go to the temp
        // folder.
        Paths.ConfigPath = Path.Combine(Temp, "config");
        ES3.Directory = Path.Combine(Temp, "saves");
        WritePng("item/iron_sword", 16, 16, (x, y) => x == y || x == y + 1 ? new Color32(200, 200, 200, 255) : default);
        WritePng("item/diamond", 16, 16, (x, y) => x > 3 && x < 12 && y > 3 && y < 12 ? new Color32(80, 220, 220, 255) : default);
        WritePng("block/deepslate_iron_ore", 16, 16, (x, y) => (x + y) % 5 == 0 ? new Color32(216, 175, 147, 255) : new Color32(70, 70, 75, 255));
        // Ten break-stage overlays: a pixel is dark when (7x + 3y) mod 10 is at most the stage
        // number, so stage 0 darkens about a tenth of the pixels and stage 9 all of them.
        for (int i = 0; i < 10; i++)
            WritePng("block/destroy_stage_" + i, 16, 16, (x, y) => (x * 7 + y * 3) % 10 <= i ? new Color32(0, 0, 0, 160) : default);
        Plugin = (McPlugin)Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "MineCompany.dll"));
    }

    internal static PlayerControllerB Me => GameSession.LocalPlayer;

    /// An item put into the local player's hands, the way the game's grab does it.
    internal static T Hold<T>(string id, (int count, int ench, int damage)? state = null) where T : GrabbableObject
    {
        // The item appears one unit in front of the player and is then grabbed; the cast to T
        // throws if the id makes another item class.
        var item = McSpawn.Item(id, Me.transform.position + Me.transform.forward, false, state);
        Assert.True(GameSession.GrabItem(item), "grab " + id);
        return (T)item;
    }

    internal static void Frames(float seconds) => EngineDriver.Run(seconds, GameSession.FrameTime);

    /// A plain RGBA PNG (stored, unfiltered), for the tests' own textures.
    internal static void WritePng(string key, int w, int h, Func<int, int, Color32> pixel)
    {
        var raw = new MemoryStream();
        for (int y = h - 1; y >= 0; y--) // PNG rows run top-down, Unity's bottom-up
        {
            // Each row starts with filter byte 0, meaning no filtering, as PNG requires per row.
            raw.WriteByte(0);
            for (int x = 0; x < w; x++) { var c = pixel(x, y); raw.Write([c.r, c.g, c.b, c.a]); }
        }
        var z = new MemoryStream();
        // The zlib stream leaves z open and is disposed before z is read, so all compressed data
        // has been flushed into it.
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
        var png = new MemoryStream();
        // The fixed 8-byte PNG signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // IHDR holds the width and height big-endian, then bit depth 8, colour type 6 (RGBA) and
        // zero compression, filter and interlace methods.
        Chunk(png, "IHDR", [.. Be(w), .. Be(h), 8, 6, 0, 0, 0]);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", []);
        string path = Path.Combine(Assets, "textures", key + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, png.ToArray());
    }

    /// <summary>
    /// Big-endian, the byte order PNG uses for all integers.
    /// </summary>
    private static byte[] Be(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    private static void Chunk(Stream s, string type, byte[] data)
    {
        // The length field counts only the data, while the CRC covers the type bytes and the data
        // together.
        byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        s.Write(Be(data.Length));
        s.Write(body);
        s.Write(Be((int)Crc(body)));
    }

    private static uint Crc(byte[] data)
    {
        // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, starting from all ones and
        // inverted at the end, the check PNG uses for every chunk.
        uint c = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
