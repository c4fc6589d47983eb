using System.IO;
using UnityEngine;

static class TestFolder
{
    // a new empty folder, which takes the log file too
    public static string Make()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        Application.persistentDataPath = folder;
        return folder;
    }
}
