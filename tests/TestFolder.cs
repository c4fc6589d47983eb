using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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

    public static void WaitFor(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < 30)
        {
            Thread.Sleep(50);
        }
    }
}
