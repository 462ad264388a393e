// Stand-in for the game's World (the loaded world's name, seed and save folder) (Valheim is not available here).
using System.IO;
using UnityEngine;

public partial class World
{
    /// Folder holding the world saves (Application.persistentDataPath/worlds_local when null).
    public static string s_saveRoot;

    public string m_worldName;
    public string m_seedName;
    public int m_seed;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, string seedName)
    {
        m_worldName = name;
        m_seedName = seedName;
        m_seed = seedName != null ? seedName.GetStableHashCode() : 0;
    }

    public string GetSaveDirectory(FileHelpers.FileSource source)
    {
        return s_saveRoot ?? Path.Combine(Application.persistentDataPath ?? ".", "worlds_local");
    }
}

// Stand-in for the game's FileHelpers (only the save-location enum).
public static partial class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}
