// Stand-in for the game's GameDatabase: every cfg under the GameData folders, and the sounds and textures known by url.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GameDatabase
{
    // One top-level node of a loaded cfg file.
    public class UrlConfig
    {
        public ConfigNode config;
    }

    private static GameDatabase instance;
    public static GameDatabase Instance => instance ?? (instance = new GameDatabase());

    public readonly List<UrlConfig> configs = new List<UrlConfig>();
    private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    // Loads every *.cfg under each folder, in file name order.
    public void LoadGameData(params string[] folders)
    {
        foreach (string folder in folders)
        {
            string[] files = Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories);
            System.Array.Sort(files, System.StringComparer.Ordinal);
            foreach (string file in files)
                foreach (ConfigNode node in ConfigNode.Load(file).nodes)
                    configs.Add(new UrlConfig { config = node });
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return configs.FindAll(c => c.config.name == typeName).ConvertAll(c => c.config).ToArray();
    }

    public void AddAudioClip(string url, AudioClip clip)
    {
        clips[url] = clip;
    }

    public void AddTexture(string url, Texture2D texture)
    {
        textures[url] = texture;
    }

    public AudioClip GetAudioClip(string url)
    {
        AudioClip clip;
        return url != null && clips.TryGetValue(url, out clip) ? clip : null;
    }

    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        Texture2D texture;
        return url != null && textures.TryGetValue(url, out texture) ? texture : null;
    }
}
