/*
 * Uploads the treatments folder to an S3 bucket in a background task and reports the end on the
 * main thread. TriggerUpload starts the task, and Update, called each frame, waits for it to
 * complete. Update then either logs the failure or tells TreatmentsManager the upload is done, and
 * clears the task so IsUploading turns false. Awake must run before other scripts read instance.
 */
using System.IO;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using UnityEngine;

public class S3ExampleUsage : MonoBehaviour
{
    public static S3ExampleUsage instance;

    public string BucketName = "patient-treatments";
    public string AccessKey = "S3_ACCESS_KEY_PLACEHOLDER";
    public string SecretKey = "S3_SECRET_KEY_PLACEHOLDER";
    public string ServiceURL = "";

    /// <summary>
    /// Null when idle. It is cleared only by Update after completion, so IsUploading stays true
    /// until the frame that handles the result.
    /// </summary>
    Task uploadTask;

    public bool IsUploading
    {
        get { return uploadTask != null; }
    }

    void Awake()
    {
        instance = this;
    }

    // uploads every file under TreatmentsPathAddress off the main thread; Update reports the end
    public void TriggerUpload()
    {
        string folder = TreatmentsManager.instance.TreatmentsPathAddress;
        uploadTask = Task.Run(() => UploadFolder(folder));
    }

    void Update()
    {
        if (uploadTask == null || !uploadTask.IsCompleted)
        {
            return;
        }
        if (uploadTask.IsFaulted)
        {
            string message = "S3ExampleUsage: upload error: " + uploadTask.Exception.GetBaseException().Message;
            Debug.LogError(message);
            LogFileManager.LogOut(message);
        }
        else
        {
            TreatmentsManager.instance.TriggerDoneUploadingFiles();
        }
        uploadTask = null;
    }

    async Task UploadFolder(string folder)
    {
        AmazonS3Config config = new AmazonS3Config();
        // With no service URL the SDK's default endpoint is used. A custom endpoint gets
        // path-style addressing, with the bucket in the path rather than in the host name.
        if (ServiceURL != "")
        {
            config.ServiceURL = ServiceURL;
            config.ForcePathStyle = true;
        }
        using (AmazonS3Client client = new AmazonS3Client(AccessKey, SecretKey, config))
        {
            string root = new DirectoryInfo(folder).FullName;
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // the key is the file's path below the folder, with '/'
                string key = file.Substring(root.Length).Replace('\\', '/').TrimStart('/');
                // Files go up one at a time. A thrown error ends the loop and faults the task, so
                // later files are not sent. For root C:\t\data and file
                // C:\t\data\DeviceData\ErrorLog.txt, the key is DeviceData/ErrorLog.txt.
                await client.PutObjectAsync(new PutObjectRequest { BucketName = BucketName, Key = key, FilePath = file });
                LogFileManager.LogOut("S3ExampleUsage: uploaded " + key);
            }
        }
    }
}
