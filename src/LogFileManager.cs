/*
 * Appends timestamped lines to log.txt in the persistent data folder; the lock serializes the
 * appends because callers such as the S3 upload task log from worker threads.
 */
using System;
using System.IO;
using UnityEngine;

public static class LogFileManager
{
    static readonly object logLock = new object();

    // the local data folder, with a trailing separator
    public static string PathAddress
    {
        get { return Application.persistentDataPath + "/"; }
    }

    public static void LogOut(string message)
    {
        lock (logLock)
        {
            File.AppendAllText(PathAddress + "log.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
        }
    }
}
