/*
 * Tests the device sync end to end against the S3 endpoint and bucket named by S3_SERVICE_URL and
 * S3_BUCKET. Each scene is built over a fresh temp folder whose device storage holds two known
 * logs. One test clicks the sync button, runs frames until the sync and upload end, and reads the
 * objects back to compare byte for byte. The others check a second click during a sync and the
 * manufacturing flag.
 */
using System;
using System.IO;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

public class DeviceSyncTests
{
    static readonly string ServiceURL = Environment.GetEnvironmentVariable("S3_SERVICE_URL");
    static readonly string Bucket = Environment.GetEnvironmentVariable("S3_BUCKET");

    /// <summary>
    /// The GUID suffix makes each run's bytes unique, so an object left in the bucket by an earlier
    /// run cannot pass the comparison.
    /// </summary>
    byte[] treatmentLog = Encoding.ASCII.GetBytes("{\n\"TreatmentSamples\": [\n{\n\"DateTime\": \"2026-12-01T10:00:00Z\",\n\"TriggeredFrom\": 1,\n\"fVoltageSensed\": 4.5,\n\"fCurrentSensed\": 2\n}\n]\n}\n" + Guid.NewGuid());
    byte[] errorLog = Encoding.ASCII.GetBytes("{ \"Errors\": [] } " + Guid.NewGuid());
    string root;

    Scene MakeScene()
    {
        string folder = TestFolder.Make();
        StimulatorDevice.StorageFolder = Directory.CreateDirectory(Path.Combine(folder, "device")).FullName;
        File.WriteAllBytes(Path.Combine(StimulatorDevice.StorageFolder, "TreatmentLog.txt"), treatmentLog);
        File.WriteAllBytes(Path.Combine(StimulatorDevice.StorageFolder, "ErrorLog.txt"), errorLog);
        // root keeps its trailing slash, so later paths such as root + "DeviceData" are built by
        // appending names.
        root = folder + "/data/";
        return new Scene(root, ServiceURL, Bucket);
    }

    static byte[] ReadObject(string key)
    {
        using (AmazonS3Client client = new AmazonS3Client("key", "secret", new AmazonS3Config { ServiceURL = ServiceURL, ForcePathStyle = true }))
        using (GetObjectResponse response = client.GetObjectAsync(Bucket, key).Result)
        using (MemoryStream bytes = new MemoryStream())
        {
            response.ResponseStream.CopyTo(bytes);
            return bytes.ToArray();
        }
    }

    [Fact]
    public void SyncReadsTheDeviceLogsAndUploadsThem()
    {
        Scene scene = MakeScene();
        scene.Manager.Clicked_PatientTreatmentSync();
        scene.RunFrames(() => scene.Manager.PatientDeviceDataSync == 0 && !S3ExampleUsage.instance.IsUploading);

        Assert.Equal("Done Uploading\nFiles...", scene.Manager.Text_PatientTreatmentSync.text);
        Assert.Equal(treatmentLog, ReadObject("DeviceData/TreatmentLog.txt"));
        Assert.Equal(errorLog, ReadObject("DeviceData/ErrorLog.txt"));
    }

    [Fact]
    public void SecondClickWhileASyncRunsChangesNothing()
    {
        Scene scene = MakeScene();
        scene.Manager.Clicked_PatientTreatmentSync();
        // Running the first read by hand puts the state at 50 before the second click, which is
        // expected to leave it there.
        SPUPTestScriptSimple.instance.Sequence_DEVICE_READ_TREATMENT_DATETIMES();
        scene.Manager.Clicked_PatientTreatmentSync();

        Assert.Equal(50, scene.Manager.PatientDeviceDataSync);
    }

    [Fact]
    public void ManufacturingAppNeverStartsASync()
    {
        Scene scene = MakeScene();
        SPUPTestScriptSimple.instance.Flag_IsManufacturingApp = true;
        scene.Manager.Clicked_PatientTreatmentSync();
        int frames = 0;
        // Runs exactly ten Update frames: the check is false for counts 0 to 9 and is tested
        // before each frame.
        scene.RunFrames(() => frames++ == 10);

        Assert.Equal(1, scene.Manager.PatientDeviceDataSync);
        Assert.False(Directory.Exists(root + "DeviceData"));
    }
}
