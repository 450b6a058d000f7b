// Replacement for ES3 (Easy Save, shipped with the game): keyed values saved as JSON, one file per save name.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class ES3
{
    private static string _directory;

    // Folder holding the save files; a test points it at its own folder.
    public static string Directory
    {
        get => _directory ?? Path.Combine(System.IO.Directory.GetCurrentDirectory(), "saves");
        set => _directory = value;
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetPropertyValue(key, out var node))
            throw new KeyNotFoundException($"Key \"{key}\" was not found in save file \"{filePath}\"");
        return node.Deserialize<T>();
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var data = Read(filePath);
        data[key] = JsonSerializer.SerializeToNode(value);
        string path = PathOf(filePath);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string PathOf(string filePath) => Path.Combine(Directory, filePath);

    private static JsonObject Read(string filePath)
    {
        string path = PathOf(filePath);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
    }
}
