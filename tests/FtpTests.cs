/*
 * Tests the FTP patient-data sync against a server whose files are visible on disk at FTP_ROOT.
 * Each test empties the server's PatientData folder and builds a local data folder with two
 * patients. It starts the sync by setting PatientTreatmentSync to 1 and runs frames until that
 * returns to 0. Uploads may land after that, so tests then poll the server folder.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class FtpTests
{
    static readonly string ServerRoot = Environment.GetEnvironmentVariable("FTP_ROOT");
    string data;

    // a data folder holding PatientData/Patient_001 and PatientData/Patient_002, on an empty server
    Scene MakeScene()
    {
        // Deleting the server folder first keeps files from an earlier test from counting as
        // uploads here.
        if (Directory.Exists(ServerRoot + "/PatientData"))
        {
            Directory.Delete(ServerRoot + "/PatientData", true);
        }
        data = TestFolder.Make() + "/data/";
        foreach (string patient in new[] { "Patient_001", "Patient_002" })
        {
            Directory.CreateDirectory(data + "PatientData/" + patient);
            File.WriteAllText(data + "PatientData/" + patient + "/session_1.txt", patient + " session 1");
            File.WriteAllText(data + "PatientData/" + patient + "/TreatmentLogs.txt", "old treatments");
        }
        // Patient_002 gets a second, longer session, so three session files are expected on the
        // server.
        File.WriteAllText(data + "PatientData/Patient_002/session_2.txt", "Patient_002 session 2, longer");
        return new Scene(data, "", "bucket");
    }

    static void Sync(Scene scene)
    {
        // Setting the state field directly starts the sync without the button handler. RunFrames
        // gives up after 60 seconds if the state never reaches 0.
        scene.Manager.PatientTreatmentSync = 1;
        scene.RunFrames(() => scene.Manager.PatientTreatmentSync == 0);
    }

    [Fact]
    public void SyncSendsThePatientFilesOnce()
    {
        Scene scene = MakeScene();
        Sync(scene);
        string[] sent = { "Patient_001/session_1.txt", "Patient_002/session_1.txt", "Patient_002/session_2.txt" };
        // Polling until the sizes match waits out uploads that finish after the state is back at
        // 0. A file seen while still being written fails the size check.
        scene.RunFrames(() => Array.TrueForAll(sent, f => File.Exists(ServerRoot + "/PatientData/" + f) && new FileInfo(ServerRoot + "/PatientData/" + f).Length == new FileInfo(data + "PatientData/" + f).Length), 30);

        foreach (string file in sent)
        {
            Assert.Equal(File.ReadAllText(data + "PatientData/" + file), File.ReadAllText(ServerRoot + "/PatientData/" + file));
            // the same size, other bytes: a file sent again would show
            File.WriteAllText(ServerRoot + "/PatientData/" + file, new string('x', File.ReadAllText(data + "PatientData/" + file).Length));
        }
        // TreatmentLogs.txt sits in each patient folder too, but is expected not to be sent.
        Assert.False(File.Exists(ServerRoot + "/PatientData/Patient_001/TreatmentLogs.txt"));
        Assert.Equal("", scene.Manager.Text_PatientTreatmentSync.text);

        Sync(scene);
        // The second sync is expected to count the three files already there, and the xxxx
        // contents show that none was sent again.
        Assert.Equal("#existing files: 3", scene.Manager.Text_NumExistingFiles.text);
        Assert.All(sent, f => Assert.StartsWith("xxxx", File.ReadAllText(ServerRoot + "/PatientData/" + f)));
    }

    [Fact]
    public void SyncGoesOnPastAFileItCannotRead()
    {
        Scene scene = MakeScene();
        // FileShare.None keeps the sync from opening this file while the using block lasts.
        using (File.Open(data + "PatientData/Patient_001/session_1.txt", FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Sync(scene);
        }

        Assert.Equal(0, scene.Manager.PatientTreatmentSync);
        scene.RunFrames(() => File.Exists(ServerRoot + "/PatientData/Patient_002/session_2.txt"), 10);
        Assert.True(File.Exists(ServerRoot + "/PatientData/Patient_002/session_2.txt"));
    }

    [Fact]
    public void SyncStopsWithoutInternet()
    {
        Scene scene = MakeScene();
        // internetReachability is shared static state, so the finally block restores it for other
        // tests.
        Application.internetReachability = NetworkReachability.NotReachable;
        try
        {
            scene.Manager.PatientTreatmentSync = 1;
            // Only one Update is sent, so the sync is expected to stop on its first frame.
            scene.Send("Update");
        }
        finally
        {
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        Assert.Equal("No\nInternet\nConnection", scene.Manager.Text_PatientTreatmentSync.text);
        Assert.Equal(0, scene.Manager.PatientTreatmentSync);
        Assert.False(Directory.Exists(ServerRoot + "/PatientData"));
    }

    [Fact]
    public void CancelStopsTheUploads()
    {
        Scene scene = MakeScene();
        scene.Manager.PatientTreatmentSync = 1;
        // After the state reaches 5, the cancel is expected to leave PatientData on the server but
        // no patient folder inside it.
        scene.RunFrames(() => scene.Manager.PatientTreatmentSync == 5);
        scene.Manager.Button_CancelUpload();
        int frames = 0;
        scene.RunFrames(() => frames++ == 10);

        Assert.Equal(0, scene.Manager.PatientTreatmentSync);
        Assert.True(Directory.Exists(ServerRoot + "/PatientData"));
        Assert.False(Directory.Exists(ServerRoot + "/PatientData/Patient_001"));
    }

    [Fact]
    public void SingleFileUploadsPutTheFileOnTheServer()
    {
        Scene scene = MakeScene();
        string file = data + "PatientData/Patient_002/session_2.txt";
        // This static call is awaited before the scene's own upload, and no assertion below looks
        // at its result.
        TreatmentsManager.FTP_Upload_async(file, "ftp.upload-server.example", "FTP_USERNAME_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER", "").Wait();
        scene.Manager.GetTreatments();
        scene.Manager.UploadFile();
        scene.RunFrames(() => File.Exists(ServerRoot + "/session_2.txt") && new FileInfo(ServerRoot + "/session_2.txt").Length > 0, 30);

        Assert.Equal(File.ReadAllText(file), File.ReadAllText(ServerRoot + "/session_2.txt"));
        Assert.Equal(File.ReadAllText(scene.Manager.TreatmentsFile_PathName), File.ReadAllText(ServerRoot + "/data"));
    }
}
