/*
 * Keeps a patient's treatment history and copies local patient data folders to an FTP server.
 * Treatments come from two sources: a comma-separated key and value file that GetTreatments reads
 * (UpdateTreatments writes it with fixed blocks when it is missing), and a device log that
 * ParseTreatmentLogsToSessions groups into sessions and per-day averages for the input fields.
 * Update drives two frame-by-frame state machines: PatientDeviceDataSync calls the device read
 * sequences and then TriggerUpload on another component, while PatientTreatmentSync checks the
 * network, creates the server folder, lists local folders and calls UploadFiles once per frame for
 * one file at a time. The static BoolMutexFileUploading flag, set while a background FTP upload
 * runs, makes UploadFiles wait until the previous file is done.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Threading.Tasks;

/// <summary>
/// Scene component reached by other scripts through the static instance field, which Awake sets; if
/// several exist, the last Awake to run is the one stored.
/// </summary>
public class TreatmentsManager : MonoBehaviour
{

    public static TreatmentsManager instance;

    /// <summary>
    /// PatientString and PatientNum form the treatments file name in Awake, with the number padded
    /// to three digits, so 1 gives Patient001.txt; changing them after Awake does not change
    /// TreatmentsFile_PathName.
    /// </summary>
    public string PatientString = "Patient";
    public int PatientNum = 1;
    public int Duration = 20;
    public float Current = 3.0f;
    public float Frequency = 130;
    public float PulseWidth = 100;

    /// <summary>
    /// Loop variable of GetTreatments; after a full read it holds null.
    /// </summary>
    string currentLine;
    int frameCounter = 0;

    /// <summary>
    /// Parallel lists where entry i of each describes the same treatment. GetTreatments refills all
    /// six from the treatments file; ParseTreatmentLogsToSessions refills only the date, time,
    /// current and duration lists, one entry per kept session.
    /// </summary>
    [HideInInspector]
    public List<string> TreatmentDateList = new List<string>();
    [HideInInspector]
    public List<string> TreatmentTimeList = new List<string>();
    [HideInInspector]
    public List<int> DurationList = new List<int>();
    [HideInInspector]
    public List<float> CurrentList = new List<float>();
    [HideInInspector]
    public List<float> FrequencyList = new List<float>();
    [HideInInspector]
    public List<float> PulseWidthList = new List<float>();

    /// <summary>
    /// Per-day totals from ParseTreatmentLogsToSessions: index d holds the minutes and session
    /// count of the d-th day in log order. Both start with one entry so the first day can be
    /// written by index.
    /// </summary>
    List<int> DurationPerDayList = new List<int>();
    List<int> SessionsPerDayList = new List<int>();

    public List<string> sDateTimeList = new List<string>();
    /// <summary>
    /// Samples of the session being assembled by ParseTreatmentLogsToSessions; the three lists grow
    /// together, one entry per fCurrentSensed line, and are cleared when a session closes.
    /// </summary>
    public List<int> iTriggeredFromList = new List<int>();
    public List<float> fCurrentSensedList = new List<float>();
    public List<float> fVoltageSensedList = new List<float>();

    int triggerCounter_SetAllButtonAttributes_afterGetPreferences;

    /// <summary>
    /// Root that state 4 of the upload sync lists with GetDirectories; Start sets it to
    /// RootFolderName.
    /// </summary>
    public string TreatmentsPathAddress;
    public string TreatmentsFile_PathName;
    public string ErrorFile_PathName;
    /// <summary>
    /// Set by UpdateTreatmentDateTime with the current local date and time in the short formats of
    /// the current culture.
    /// </summary>
    public string TreatmentDate;
    public string TreatmentTime;
    /// <summary>
    /// Base folder on platforms other than Android; Awake creates it and UpdatePatientNameFolder
    /// puts patient folders below it.
    /// </summary>
    public string RootFolderName = @"C:\earstimdata\";

    /// <summary>
    /// Number of distinct days found by the last ParseTreatmentLogsToSessions call, also the
    /// 1-based index of the day being summed. NumTreatmentsInHistory counts blocks in GetTreatments
    /// and kept sessions in the parser.
    /// </summary>
    int NumDays;
    public int NumTreatmentsInHistory;

    /// <summary>
    /// Set by UpdatePatientNameFolder. DuplicateTreatmentsFile writes into PatientFolderPathName,
    /// so that call must come first; with the empty default the copy lands relative to the working
    /// directory.
    /// </summary>
    string PatientFolderPath = "";
    string PatientFolderPathName = "";
    string PatientFolderPathName_filename = "";

    public Image Image_PatientTreatmentSync;
    public Text Text_PatientTreatmentSync;
    /// <summary>
    /// Upload sync state run by Update: 0 idle, 1 network check, 2 label, 3 server folder, 4 list
    /// local folders, 5 one file per frame, 99 or more finish. NumFilesUploaded counts every file
    /// handled in folders after the first, whether sent, already present, passed over or failed.
    /// </summary>
    public int PatientTreatmentSync;
    public int NumFilesUploaded;
    public ProgressBar ProgressBar;
    public Text Text_PleaseWait;
    public GameObject SyncImage;
    public GameObject ProgressBarContainer;

    public Text Text_StartDate;
    public Text Text_EndDate;
    /// <summary>
    /// Inclusive date filter for ParseTreatmentLogsToSessions, used only while Text_StartDate shows
    /// text. All six numbers must then form valid dates, because DateTime rejects a year, month or
    /// day of 0, the defaults and what ClearDateRange sets.
    /// </summary>
    public string DateRangeStart = @"";
    public string DateRangeEnd = @"";
    public int DateRangeStartYear = 0;
    public int DateRangeEndYear = 0;
    public int DateRangeStartMonth = 0;
    public int DateRangeEndMonth = 0;
    public int DateRangeStartDay = 0;
    public int DateRangeEndDay = 0;

    /// <summary>
    /// Receive the averages written at the end of ParseTreatmentLogsToSessions: mean current per
    /// session, mean minutes per day and mean sessions per day.
    /// </summary>
    public InputField InputField_AvgIntensity;
    public InputField InputField_AvgMinsDay;
    public InputField InputField_AvgSessionsDay;

    public bool FlagUploadToCloud;

    /// <summary>
    /// Awake runs before any Start, so TreatmentsFile_PathName is ready for other scripts' Start
    /// methods. On Android the file sits in persistentDataPath; elsewhere under RootFolderName,
    /// which is created here so writes there find the folder.
    /// </summary>
    void Awake()
    {
        instance = this;
        UpdateTreatmentDateTime();
        if (Application.platform == RuntimePlatform.Android)
        {
            TreatmentsFile_PathName = Application.persistentDataPath + "/" + PatientString + PatientNum.ToString("D3") + ".txt";
        }
        else
        {
            TreatmentsFile_PathName = RootFolderName + PatientString + PatientNum.ToString("D3") + ".txt";
            Directory.CreateDirectory(RootFolderName);
            Debug.Log("TreatmentsFile_PathName = " + TreatmentsFile_PathName);
        }

    }

    // Start is called before the first frame update
    void Start()
    {
        TreatmentsPathAddress = RootFolderName;
        // Reads SPUPTestScriptSimple.instance without a null check, so that component must have
        // set its instance in its own Awake; the progress bar stays visible only in the
        // manufacturing app.
        if (!SPUPTestScriptSimple.instance.Flag_IsManufacturingApp)
        {
            ProgressBar.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Sends the treatments file with a blocking WebClient FTP upload, so the calling frame waits
    /// for the whole transfer, and nothing here catches a failure.
    /// </summary>
    public void UploadFile()
    {

        string FtpPath = "ftp://ftp.files-host.example/data";

        using (WebClient wc = new WebClient())
        {
            wc.Credentials = new NetworkCredential("UPLOAD_USERNAME_PLACEHOLDER", "UPLOAD_PASSWORD_PLACEHOLDER");
            wc.UploadFile(FtpPath, WebRequestMethods.Ftp.UploadFile, TreatmentsFile_PathName);
        }
    }

    /// <summary>
    /// Makes one directory at initialPath below the fixed host, such as PatientData/Patient_007.
    /// Any failure of the request lands in the catch with the same log line, so the method does not
    /// throw and callers go on in every case.
    /// </summary>
    static void FTP_CreateFolder(string server, string username, string password, string initialPath)
    {
        string uri = string.Format("ftp://{0}", "upload-server.example");
        try
        {
            uri += "/" + initialPath;
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            request.UseBinary = true;
            request.Credentials = new NetworkCredential(username, password);
            // GetResponse sends the make-directory command; a refusal from the server, as for an
            // existing folder, arrives here as a WebException. Both response objects are closed to
            // release the connection.
            FtpWebResponse ftpResponse = (FtpWebResponse)request.GetResponse();
            ftpResponse.GetResponseStream().Close();
            ftpResponse.Close();
        }
        catch (Exception)
        {
            Debug.Log("FTP directory already exists");
        }
    }

    /// <summary>
    /// Copies one fixed local file to a fixed server path: the request stream is filled
    /// asynchronously, then GetResponse blocks until the server answers and its status line is
    /// logged.
    /// </summary>
    public static async Task UploadFTP_async()
    {

        var request = (FtpWebRequest)WebRequest.Create("ftp://upload-server.example/data/test/test.txt");
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.Credentials = new NetworkCredential("FTP_USERNAME_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER");


        using (var fileStream = File.Open(@"C:/Users/user/AppData/LocalLow/ExampleCompany/Earstim/test.txt", FileMode.Open, FileAccess.Read))
        using (var requestStream = request.GetRequestStream())
        {
            await fileStream.CopyToAsync(requestStream);
        }
        // The request stream is closed by leaving the using block above, so the data is complete
        // before the server status is read.
        using (var response = (FtpWebResponse)request.GetResponse())
        {
            Debug.Log("done uploading, status: " + response.StatusDescription);
        }

    }



    /// <summary>
    /// Coroutine, to be run with StartCoroutine: posts a multipart form with one file section made
    /// from the literal text, yields until the request ends, then logs the error or success; the
    /// using block disposes the request in both cases.
    /// </summary>
    IEnumerator UploadFileData()
    {
        Debug.Log("calling UploadFileData()");
        List<IMultipartFormSection> formData = new List<IMultipartFormSection>();
        formData.Add(new MultipartFormFileSection("my file data", "myfile.txt"));


        using (UnityWebRequest webRequest = UnityWebRequest.Post("https://upload-server.example/data/test/posts", formData))
        {

            yield return webRequest.SendWebRequest();

            Debug.Log("UploadFileData() below SendWebRequest()");

            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(webRequest.error);
            }
            else
            {
                Debug.Log("Form upload complete!");
            }
        }
    }


    /// <summary>
    /// Coroutine that posts a fixed UTF-8 body through UploadHandlerRaw and only checks the result
    /// and error text; the request is disposed by hand after the result is read.
    /// </summary>
    IEnumerator UploadRawData()
    {
        // Sample data to upload
        byte[] rawData = System.Text.Encoding.UTF8.GetBytes("This is the content to upload");

        // Create a UnityWebRequest for POST request
        UnityWebRequest webRequest = new UnityWebRequest("https://api.example.com/upload", "POST");

        // Set up the UploadHandlerRaw
        var uploadHandler = new UploadHandlerRaw(rawData);
        webRequest.uploadHandler = uploadHandler;

        // Send the request
        yield return webRequest.SendWebRequest();

        // Check for errors
        if (webRequest.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("Data Uploaded Successfully");
        }
        else
        {
            Debug.Log("Error: " + webRequest.error);
        }

        webRequest.Dispose();
        webRequest = null;
    }




    // Check if file already exists
    private static long CheckIfFileExistsOnServer(string filename, string server, string username, string password, string initialPath)
    {

        // Asks the server for the size of the file with the same name under initialPath. Only the
        // file name is taken from the local path, so C:\...\Patient_007\a.txt with initialPath
        // PatientData/Patient_007 is looked up in that server folder. A missing file and any other
        // WebException both give 0, so UploadFiles sees a 0-byte local file as present and a
        // 2048-byte one as needing upload.
        FileInfo fileInfo = new FileInfo(filename);

        Uri serverloc = new Uri("ftp://" + server  + "/" + Path.Combine(initialPath, fileInfo.Name));

        FtpWebRequest request = WebRequest.Create(serverloc) as FtpWebRequest;
        request.Credentials = new NetworkCredential(username, password);
        request.Method = WebRequestMethods.Ftp.GetFileSize;
        try
        {
            FtpWebResponse response = (FtpWebResponse)request.GetResponse();
            long f = response.ContentLength;
            response.Close();
            return f;
        }
        catch (WebException ex)
        {
            // The error reply carries the FTP status code; ActionNotTakenFileUnavailable is the
            // reply for a file the server does not have.
            FtpWebResponse response = (FtpWebResponse)ex.Response;
            response.Close();
            if (response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                return 0;
            }
        }
        return 0;
    }


    /// <summary>
    /// Shared by every instance and both upload paths: true while a file upload runs. UploadFiles
    /// does nothing while it is set, which keeps uploads one at a time even though
    /// FileUploadTaskAsync is started without waiting.
    /// </summary>
    static bool BoolMutexFileUploading = false;


    public static async Task FTP_Upload_async(string filename, string server, string username, string password, string initialPath)
    {

        FileInfo fileInfo = new FileInfo(filename);

        Uri serverloc = new Uri("ftp://" + server + "/" + Path.Combine(initialPath, fileInfo.Name));

        FtpWebRequest request = WebRequest.Create(serverloc) as FtpWebRequest;
        request.Credentials = new NetworkCredential(username, password);
        request.KeepAlive = false;
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.UseBinary = true;

        int buffLength = 2048;
        byte[] buff = new byte[buffLength];
        int contentLength = 0;
        BoolMutexFileUploading = true;
        FileStream fs = null;
        Stream strm = null;
        try
        {
            request.ContentLength = fileInfo.Length;
            fs = fileInfo.OpenRead();
            strm = request.GetRequestStream();
            // Read returns the count of bytes read and 0 only at end of file, so a 5000-byte file
            // goes out as 2048, 2048 and 904 bytes.
            contentLength = fs.Read(buff, 0, buffLength);
            while (contentLength != 0)
            {
                strm.Write(buff, 0, contentLength);
                contentLength = fs.Read(buff, 0, buffLength);

            }
            strm.Close();
            fs.Close();
        }
        catch (Exception ex)
        {
            Debug.LogError("Error uploading file: " + ex.Message);
            LogFileManager.LogOut("TreatmentsManager: Error GetDirectories");
            // The flag is released and any opened stream closed before returning, so a failed
            // upload does not block the next one; the ?. guards cover a failure before a stream
            // existed.
            BoolMutexFileUploading = false;
            fs?.Close();
            strm?.Close();
            return;
        }
        LogFileManager.LogOut("FTP_Upload_async Successful: " + serverloc);
        Debug.Log("FTP_Upload_async successful.");
        BoolMutexFileUploading = false;
    }

    /// <summary>
    /// Runs PerformUploadLoop on a thread-pool thread and returns its success flag. The flag is set
    /// before the first await, so a caller that does not wait, like UploadFiles, already sees it
    /// set when this call returns, and the next frame waits until the upload clears it.
    /// </summary>
    public async Task<bool> FileUploadTaskAsync(string filename, string server, string username, string password, string initialPath)
    {
        BoolMutexFileUploading = true;

        bool result = await Task.Run(() => PerformUploadLoop(filename, server, username, password, initialPath));

        Debug.Log("PerformUploadLoop task completed");
        BoolMutexFileUploading = false;

        return result;
    }

    /// <summary>
    /// Same chunked transfer as FTP_Upload_async, but returns true on success and false on any
    /// exception, and logs each later read count, ending with 0. It clears BoolMutexFileUploading
    /// itself on both paths, and FileUploadTaskAsync clears it again after the await.
    /// </summary>
    private bool PerformUploadLoop(string filename, string server, string username, string password, string initialPath)
    {
        FileInfo fileInfo = new FileInfo(filename);
        Uri serverloc = new Uri("ftp://" + server + "/" + Path.Combine(initialPath, fileInfo.Name));
        FtpWebRequest request = WebRequest.Create(serverloc) as FtpWebRequest;
        request.Credentials = new NetworkCredential(username, password);
        request.KeepAlive = false;
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.UseBinary = true;
        int buffLength = 2048;
        byte[] buff = new byte[buffLength];
        int contentLength = 0;
        FileStream fs = null;
        Stream strm = null;

        try
        {
            request.ContentLength = fileInfo.Length;
            fs = fileInfo.OpenRead();
            strm = request.GetRequestStream();
            contentLength = fs.Read(buff, 0, buffLength);

            while (contentLength != 0)
            {
                strm.Write(buff, 0, contentLength);
                contentLength = fs.Read(buff, 0, buffLength);
                Debug.Log("contentLength = " + contentLength.ToString());
            }

            strm.Close();
            fs.Close();
        }
        catch (Exception ex)
        {
            Debug.LogError("Error uploading file: " + ex.Message);
            BoolMutexFileUploading = false;
            fs?.Close();
            strm?.Close();
            return false;
        }

        Debug.Log("FTP_Upload_async successful.");

        BoolMutexFileUploading = false;
        return true;
    }


    /// <summary>
    /// Blocking variant that returns true on success and never touches BoolMutexFileUploading. The
    /// length is read and the file opened before the try, so a missing local file throws to the
    /// caller; failures after that return false.
    /// </summary>
    static bool FTP_FileUpload(string filename, string server, string username, string password, string initialPath)
    {

        FileInfo fileInfo = new FileInfo(filename);

        Uri serverloc = new Uri("ftp://" + server + "/" + Path.Combine(initialPath, fileInfo.Name));

        FtpWebRequest request = WebRequest.Create(serverloc) as FtpWebRequest;
        request.Credentials = new NetworkCredential(username, password);
        request.KeepAlive = false;
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.UseBinary = true;
        request.ContentLength = fileInfo.Length;

        int buffLength = 2048;
        byte[] buff = new byte[buffLength];
        int contentLength = 0;
        FileStream fs = fileInfo.OpenRead();
        try
        {
            Stream strm = request.GetRequestStream();
            contentLength = fs.Read(buff, 0, buffLength);
            while (contentLength != 0)
            {
                strm.Write(buff, 0, contentLength);
                contentLength = fs.Read(buff, 0, buffLength);

            }
            strm.Close();
            fs.Close();
        }
        catch (Exception ex)
        {
            Debug.LogError("Error uploading file: " + ex.Message);
            LogFileManager.LogOut("TreatmentsManager: Error GetDirectories");
            return false;
        }
        LogFileManager.LogOut("FTP_FileUpload Successful: " + serverloc);
        Debug.Log("Upload successful.");
        return true;
    }

    /// <summary>
    /// Starts a device sync only while none runs, since PatientDeviceDataSync stays nonzero for the
    /// whole run. Value 1 makes the next Update call the treatment date-time sequence. The cursors
    /// are reset, with iPreCurrentFolder at -1 and files null, so a later upload pass reloads
    /// folder 0 instead of resuming.
    /// </summary>
    public void Clicked_PatientTreatmentSync()
    {
        if (PatientDeviceDataSync == 0)
        {
            UpdateCount = 0;
            LogFileManager.LogOut("Clicked_PatientTreatmentSync()");
            PatientDeviceDataSync = 1;        //get Pi to copy files to database
            SyncImage.gameObject.SetActive(false);
            Text_PatientTreatmentSync.gameObject.SetActive(true);
            Text_PatientTreatmentSync.text = "Getting\nFiles...";
            ProgressBar.gameObject.SetActive(true);
            NumFilesUploaded = 0;
            iCurrentFolder = jCurrentFile = 0;
            iPreCurrentFolder = -1;
            files = null;
            folders = null;
        }
    }

    // create folder
    public static void CreateFolder(string filePath)
    {
        // Creates every missing folder along the path and does nothing when it already exists.
        Directory.CreateDirectory(filePath);
    }


    /// <summary>
    /// Creates the patient folder and a new time-stamped session file in it, and stores both paths
    /// for DuplicateTreatmentsFile.
    /// </summary>
    public void UpdatePatientNameFolder(int iPatientID)
    {
        LogFileManager.LogOut("UpdatePatientNameFolder(sPatientID)");
        if (Application.platform == RuntimePlatform.Android)
        {
            PatientFolderPath = Application.persistentDataPath + "/";
        }
        if (Application.platform == RuntimePlatform.WindowsEditor)
        {
            PatientFolderPath = LogFileManager.PathAddress;
        }
        if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            PatientFolderPath = Application.dataPath + "\\";
        }

        // Runs after the platform checks above and replaces their result on every platform but
        // Android, so editor and Windows player builds also use RootFolderName.
        if (Application.platform != RuntimePlatform.Android)
        {
            PatientFolderPath = RootFolderName + "\\";
        }
        // ID 7 gives Patient_007, so the folder becomes PatientFolderPath plus Patient_007/.
        string sPatientID = @"Patient_" + iPatientID.ToString("D3");

        PatientFolderPathName = PatientFolderPath + sPatientID + "/";
        LogFileManager.LogOut("PatientFolderPathName: " + PatientFolderPathName);
        {
            // The path ends with a slash, so FileInfo sees a folder with an empty file name and
            // Directory is the patient folder itself, which Create makes with any missing parents.
            FileInfo file = new FileInfo(PatientFolderPathName);
            file.Directory.Create(); // If the directory already exists, this method does nothing.

            // Parts are not zero-padded, so 9:04:07 in the morning becomes ...day_9h4m7 before the
            // s.txt ending; since the writer appends, a second call in the same second adds
            // another line to the same file.
            string dateTimeString = System.DateTime.Now.Year.ToString() + @"yr" + System.DateTime.Now.Month.ToString() +
                                    @"mo" + System.DateTime.Now.Day.ToString() + @"day_" + System.DateTime.Now.Hour.ToString() + @"h" +
                                    System.DateTime.Now.Minute.ToString() + @"m" + System.DateTime.Now.Second.ToString();

            PatientFolderPathName_filename = PatientFolderPathName + sPatientID + @"_" + dateTimeString + @"s.txt";
            LogFileManager.LogOut("PatientFolderPathName_filename: " + PatientFolderPathName_filename);
            StreamWriter writer = new StreamWriter(PatientFolderPathName_filename, true);
            writer.WriteLine("Patient " + iPatientID.ToString("D3") + " session created " + dateTimeString);
            writer.Close();
        }
    }

    /// <summary>
    /// Keeps only digits and dots in their order, so " 3.14" gives 3.14 and -1.5e3 gives 1.53;
    /// signs and exponent letters are dropped.
    /// </summary>
    string GetFloatingPointNumbers(string InputString)
    {
        string output = "";
        string ValidChars = ".0123456789";
        for (int i = 0; i < InputString.Length; i++)
        {
            // Check if the char is a integer, must search the string as char
            if (ValidChars.Contains(InputString.ElementAt(i)))
            {
                output = output + InputString.ElementAt(i);
            }
        }
        return output;
    }

    /// <summary>
    /// Keeps the first maxLength characters, so Truncate(" 3.14159", 5) gives " 3.14"; shorter
    /// input comes back unchanged, and null throws on Length.
    /// </summary>
    public static string Truncate(string input, int maxLength)
    {
        if (input.Length > maxLength)
            return input.Substring(0, maxLength);

        return input;
    }


    /// <summary>
    /// Emptying Text_StartDate turns the parser's date filter off; the zeroed numbers do not form a
    /// valid date, so they must be set again before the filter text is filled.
    /// </summary>
    public void ClearDateRange()
    {
        Text_StartDate.text = "";
        Text_EndDate.text = "";
        DateRangeStartYear = DateRangeEndYear = DateRangeStartMonth = DateRangeEndMonth = DateRangeStartDay = DateRangeEndDay = 0;
    }



    /// <summary>
    /// Reads a device log and turns its samples into sessions, refilling the date, time, current
    /// and duration lists and writing three averages to the input fields. Lines are ignored until
    /// one contains TreatmentSamples. After that, each DateTime line opens a sample slot,
    /// TriggeredFrom and fVoltageSensed lines fill it, and the fCurrentSensed line commits it. A
    /// session ends at a timestamp whose seconds are not 10 past the reference seconds.
    /// </summary>
    public void ParseTreatmentLogsToSessions(string filepathname)
    {
        bool DataSectionStarted = false;
        string formattedDateTimeString = "";
        string formattedDateTimeString_previous = "";
        string sLastDateTime = "";
        float Current_T = 0;
        float Voltage_T = 0;
        int TriggeredFrom_T = 0;

        int SessionsCounter = 0;

        // The lists and counters this method fills are reset here, so each call replaces the last
        // result rather than adding to it.
        NumTreatmentsInHistory = 0;

        string TreatmentDate_T = @"";
        string TreatmentTime_T = @"";

        float AvgCurrent = 0;
        float AvgSessions = 0;
        float AvgDuration = 0;

        fVoltageSensedList.Clear();
        fCurrentSensedList.Clear();
        iTriggeredFromList.Clear();

        TreatmentDateList.Clear();
        TreatmentTimeList.Clear();
        CurrentList.Clear();
        DurationList.Clear();

        DurationPerDayList.Clear();
        SessionsPerDayList.Clear();

        // One starting entry in each per-day list lets the first kept session write day 0 by
        // index.
        SessionsPerDayList.Add(1);
        DurationPerDayList.Add(0);

        NumDays = 0;

        int savedDay = 0;
        int savedDay2 = 0;
        int i;
        using (StreamReader sr = File.OpenText(filepathname))
        {

            string sHistoryLine = string.Empty;
            string value_DateTime;
            string last2chars_DateTime = @"";
            string last2chars_sLastDateTime = @"";

            // at the end of the log, a DateTime line with no value closes the last session
            while ((sHistoryLine = sr.ReadLine() ?? (fVoltageSensedList.Count > 0 && formattedDateTimeString != "" ? "\"DateTime\":" : null)) != null)
            {


                // At end of file with samples pending and a known timestamp, the loop gets an
                // empty DateTime line; its timestamp falls back to the last one, whose seconds are
                // never 10 past themselves, so the last session closes. This takes two rounds when
                // the reference was just reset, and the loop ends once the sample lists are empty.
                if (!DataSectionStarted)
                {
                    if (sHistoryLine.Contains(@"TreatmentSamples"))
                    {
                        DataSectionStarted = true;
                    }
                }
                else
                {
                    // Only used to skip lines made of nothing but commas in the sample checks
                    // below.
                    string[] splitstring = sHistoryLine.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);



                    if (sHistoryLine.Contains(@"DateTime"))
                    {


                        // Pending voltage, current and trigger are zeroed at each timestamp, so
                        // values read before a DateTime line never reach the next sample.
                        formattedDateTimeString_previous = formattedDateTimeString;
                        Current_T = 0;
                        Voltage_T = 0;
                        TriggeredFrom_T = 0;
                        value_DateTime = DataFolderManager.instance.GetValueFollowingStringInJSON(sHistoryLine, "DateTime");

                        // An empty value, as on the closing line fed at end of file, keeps the
                        // previous timestamp.
                        if (value_DateTime == "")
                        {
                            formattedDateTimeString = formattedDateTimeString_previous;
                        }
                        else
                        {

                            // A value shaped yyyy-MM-ddTHH:mm:ssZ becomes yyyy-MM-dd_HH-mm-ss,
                            // which the split below turns into a date part and a time part.
                            value_DateTime = value_DateTime.Replace(@"T", @"_");
                            value_DateTime = value_DateTime.Replace(@":", @"-");
                            value_DateTime = value_DateTime.Replace(@"Z", @"");
                            formattedDateTimeString = value_DateTime;
                        }


                        string[] elementsDateTime = formattedDateTimeString.Split(new[] { '_' }, System.StringSplitOptions.RemoveEmptyEntries);
                        // Without both parts the previous timestamp is reused; if that also fails,
                        // the line is skipped and the pending samples stay in place.
                        if (elementsDateTime.Length < 2)
                        {
                            Debug.Log("str_DateTimeSplit < 2");
                            formattedDateTimeString = formattedDateTimeString_previous;
                            elementsDateTime = formattedDateTimeString.Split(new[] { '_' }, System.StringSplitOptions.RemoveEmptyEntries);
                            if (elementsDateTime.Length < 2)
                            {
                                Debug.Log("!! str_DateTimeSplit < 2");
                                continue;
                            }
                        }


                        // Quotes are stripped and the time goes back to HH:mm:ss, the form stored
                        // in TreatmentTimeList; the date part stays yyyy-MM-dd and is split on
                        // dashes into year, month and day.
                        elementsDateTime[0] = elementsDateTime[0].Replace(@"""", @"");
                        elementsDateTime[1] = elementsDateTime[1].Replace(@"""", @"");
                        elementsDateTime[1] = elementsDateTime[1].Replace(@"-", @":");

                        // 24 Hour Format so 20:47
                        string[] elementsDate = elementsDateTime[0].Split(new[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
                        // Only the first timestamp of the log sets the start date and time here;
                        // later sessions get theirs when the previous one closes.
                        if (sLastDateTime == "")
                        {
                            sLastDateTime = formattedDateTimeString;
                            TreatmentDate_T = elementsDateTime[0];
                            TreatmentTime_T = elementsDateTime[1];
                        }

                        // the last two chars of the time are the seconds
                        last2chars_DateTime = elementsDateTime[1].Substring(elementsDateTime[1].Length - 2);

                        // An empty reference means a session has just started: this timestamp's
                        // seconds become the reference without a comparison, so a session is never
                        // closed at its own second timestamp.
                        if (last2chars_sLastDateTime == "")
                        {
                            last2chars_sLastDateTime = last2chars_DateTime;

                            if (elementsDate.Length != 3)
                            {
                                savedDay = savedDay2;
                            }
                            else
                            {
                                savedDay = savedDay2 = int.Parse(elementsDate[2]);
                            }

                        }
                        else
                        {

                            // get day values first, then compare the seconds
                            try
                            {
                                if (elementsDate.Length != 3)
                                {
                                    savedDay = savedDay2;
                                }
                                else
                                {
                                    savedDay = int.Parse(elementsDate[2]);
                                }
                            }
                            catch
                            {
                                savedDay = savedDay2;
                                Debug.Log("error currentDay elementsDate[2]: " + elementsDate[2]);
                                LogFileManager.LogOut("error currentDay elementsDate[2]: " + elementsDate[2]);
                            }


                            // If the last two characters are not digits, the reference seconds are
                            // used instead, which cannot equal reference plus 10, so the session
                            // closes.
                            int iSD = 0;
                            try
                            {
                                iSD = int.Parse(last2chars_DateTime);
                            }
                            catch
                            {
                                iSD = 0;
                                if (last2chars_sLastDateTime != "")
                                {
                                    iSD = int.Parse(last2chars_sLastDateTime);
                                }
                                Debug.Log("error seconds last2chars_DateTime: " + last2chars_DateTime);
                                LogFileManager.LogOut("error seconds last2chars_DateTime: " + last2chars_DateTime);
                            }

                            // samples of one session are 10 seconds apart
                            int lastValue_sLastDateTime = 0;
                            try
                            {
                                lastValue_sLastDateTime = int.Parse(last2chars_sLastDateTime) + 10;
                            }
                            catch
                            {
                                lastValue_sLastDateTime = iSD;
                            }


                            // Expected seconds wrap past the minute, so a reference of 55 expects
                            // 5. With a reference of 30, seconds 40 continue the session and
                            // become the new reference, while 45 closes it. Only seconds are
                            // compared, not minutes, hours or dates.
                            if (lastValue_sLastDateTime >= 60)
                            {
                                lastValue_sLastDateTime = lastValue_sLastDateTime - 60;
                            }

                            if (iSD == lastValue_sLastDateTime)
                            {
                                last2chars_sLastDateTime = last2chars_DateTime;
                            }
                            else
                            {
                                float AvgVoltageSensed = 0;
                                float AvgCurrentSensed = 0;
                                // The session current is the plain mean of its committed samples.
                                for (int j = 0; j < fVoltageSensedList.Count; j++)
                                {
                                    AvgVoltageSensed += fVoltageSensedList[j];
                                }
                                AvgVoltageSensed /= fVoltageSensedList.Count;

                                for (int j = 0; j < fCurrentSensedList.Count; j++)
                                {
                                    AvgCurrentSensed += fCurrentSensedList[j];
                                }
                                AvgCurrentSensed /= fCurrentSensedList.Count;
                                // Each sample stands for 10 seconds and the result is cut to whole
                                // minutes: 13 samples give 130 / 60 = 2, and 5 samples give 0.
                                int Duration_T = (int)(fVoltageSensedList.Count * 10f / 60f);
                                bool datatestPass = false;

                                // Empty start date text means no filter. Otherwise the session's
                                // start date must lie between the two range dates, ends included;
                                // a start date that does not split into three numbers throws out
                                // of this method.
                                if (Text_StartDate.text == "")
                                {
                                    datatestPass = true;
                                }
                                else
                                {
                                    System.DateTime StartDate_T = new System.DateTime(DateRangeStartYear, DateRangeStartMonth, DateRangeStartDay);
                                    System.DateTime EndDate_T = new System.DateTime(DateRangeEndYear, DateRangeEndMonth, DateRangeEndDay);
                                    string[] saveddate = TreatmentDate_T.Split(new[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
                                    System.DateTime dateTime_T = new System.DateTime(int.Parse(saveddate[0]), int.Parse(saveddate[1]), int.Parse(saveddate[2]));

                                    if (dateTime_T >= StartDate_T && dateTime_T <= EndDate_T)
                                    {
                                        datatestPass = true;
                                    }
                                }

                                // Sessions outside the range, or with 2000 anywhere in the date
                                // text, are not recorded, but their samples are still cleared
                                // below and the next session still starts at this timestamp.
                                if (datatestPass && !TreatmentDate_T.Contains("2000"))
                                {
                                    TreatmentDateList.Add(TreatmentDate_T);
                                    TreatmentTimeList.Add(TreatmentTime_T);
                                    CurrentList.Add(AvgCurrentSensed);
                                    AvgCurrent += AvgCurrentSensed;
                                    DurationList.Add(Duration_T);
                                    NumTreatmentsInHistory++;

                                    // The first kept session fills the entries made before the
                                    // loop.
                                    if (NumDays == 0)
                                    {
                                        NumDays = 1;
                                        SessionsPerDayList[0] = 1;
                                        DurationPerDayList[0] = Duration_T;
                                    }
                                    else
                                    {
                                        // The date is compared with the kept session just before
                                        // the one added above, so grouping is by consecutive
                                        // dates: dates A, A, B give sessions 2 and 1 per day, with
                                        // the two A durations summed, while A, B, A gives three
                                        // days.
                                        if (TreatmentDate_T == TreatmentDateList[TreatmentDateList.Count - 2])
                                        {
                                            SessionsPerDayList[NumDays - 1] += 1;
                                            DurationPerDayList[NumDays - 1] += Duration_T;
                                        }
                                        else
                                        {
                                            // The new entries are added and then overwritten, so
                                            // the day starts with one session and this session's
                                            // minutes.
                                            NumDays++;
                                            SessionsPerDayList.Add(1);
                                            DurationPerDayList.Add(0);
                                            SessionsPerDayList[NumDays - 1] = 1;
                                            DurationPerDayList[NumDays - 1] = Duration_T;
                                            savedDay2 = savedDay;
                                        }
                                    }


                                }
                                // Sample buffers empty whatever the filter decided; this timestamp
                                // becomes the next session's start, and clearing the reference
                                // makes the next DateTime line the new reference.
                                fVoltageSensedList.Clear();
                                fCurrentSensedList.Clear();
                                iTriggeredFromList.Clear();



                                sLastDateTime = formattedDateTimeString;
                                TreatmentDate_T = elementsDateTime[0];
                                TreatmentTime_T = elementsDateTime[1];

                                SessionsCounter++;
                                last2chars_sLastDateTime = "";
                            }
                        }
                    }

                    // The text after the key has quotes, colons, tabs and commas removed and is
                    // parsed as an integer; a value that does not parse is recorded as 0.
                    if (sHistoryLine.Contains(@"TriggeredFrom") && splitstring.Length != 0)
                    {
                        string[] splitstring2 = sHistoryLine.Split(new string[] { @"TriggeredFrom" }, System.StringSplitOptions.RemoveEmptyEntries);
                        splitstring2[1] = splitstring2[1].Replace(@"""", @"");
                        splitstring2[1] = splitstring2[1].Replace(@":", @"");
                        splitstring2[1] = splitstring2[1].Replace("\t", @"");
                        splitstring2[1] = splitstring2[1].Replace(@",", @"");

                        try
                        {
                            TriggeredFrom_T = int.Parse(splitstring2[1]);
                        }
                        catch
                        {
                            TriggeredFrom_T = 0;
                            Debug.Log("error iTriggeredFrom splitstring[1]: " + splitstring2[1]);
                            LogFileManager.LogOut("error iTriggeredFrom splitstring[1]: " + splitstring2[1]);
                        }

                    }

                    // A line like "fVoltageSensed": 3.14159, leaves " 3.14159" after the removals;
                    // cutting to 5 characters gives " 3.14" and keeping digits and dots gives
                    // 3.14. Text with nothing numeric becomes 0, and text that still fails to
                    // parse, such as 1.2.3, becomes 0.01.
                    if (sHistoryLine.Contains(@"fVoltageSensed") && splitstring.Length != 0)
                    {
                        string[] splitstring2 = sHistoryLine.Split(new string[] { @"fVoltageSensed" }, System.StringSplitOptions.RemoveEmptyEntries);

                        splitstring2[1] = splitstring2[1].Replace(@"""", @"");
                        splitstring2[1] = splitstring2[1].Replace(@":", @"");
                        splitstring2[1] = splitstring2[1].Replace("\t", @"");
                        splitstring2[1] = splitstring2[1].Replace(@",", @"");
                        splitstring2[1] = Truncate(splitstring2[1], 5);
                        splitstring2[1] = GetFloatingPointNumbers(splitstring2[1]);
                        if (splitstring2[1] == "")
                        {
                            splitstring2[1] = "0";
                        }


                        try
                        {
                            if (splitstring2[1].Contains("e"))
                            {
                                Voltage_T = 0.01f;
                            }
                            else
                            {
                                Voltage_T = float.Parse(splitstring2[1]);
                            }
                        }
                        catch
                        {
                            Voltage_T = 0.01f;
                            Debug.Log("error fVoltageSensed splitstring[1]: " + splitstring2[1]);
                            LogFileManager.LogOut("error fVoltageSensed splitstring[1]: " + splitstring2[1]);
                        }

                    }

                    // Current text only loses quotes, colons and tabs, with no cut or filter; a
                    // value containing e, such as 1.5e-3, or one that fails to parse becomes 0.01.
                    if (sHistoryLine.Contains(@"fCurrentSensed") && splitstring.Length != 0)
                    {
                        string[] splitstring2 = sHistoryLine.Split(new string[] { @"fCurrentSensed" }, System.StringSplitOptions.RemoveEmptyEntries);
                        splitstring2[1] = splitstring2[1].Replace(@"""", @"");
                        splitstring2[1] = splitstring2[1].Replace(@":", @"");
                        splitstring2[1] = splitstring2[1].Replace("\t", @"");
                        if (splitstring2[1] == "")
                        {
                            splitstring2[1] = "0";
                        }


                        try
                        {
                            if (splitstring2[1].Contains("e"))
                            {
                                Current_T = 0.01f;
                            }
                            else
                            {
                                Current_T = float.Parse(splitstring2[1]);
                            }
                        }
                        catch
                        {
                            Current_T = 0.01f;
                            Debug.Log("error fCurrentSensed splitstring[1]: " + splitstring2[1]);
                            LogFileManager.LogOut("error fCurrentSensed splitstring[1]: " + splitstring2[1]);
                        }
                        // Both pending values are clamped to 0..99 before the sample is committed;
                        // a voltage line must come before its current line to belong to the same
                        // sample.
                        if (Current_T > 99.0f)
                        {
                            Current_T = 99.0f;
                        }
                        if (Voltage_T > 99.0f)
                        {
                            Voltage_T = 99.0f;
                        }
                        if (Current_T < 0.0f)
                        {
                            Current_T = 0.0f;
                        }
                        if (Voltage_T < 0)
                        {
                            Voltage_T = 0;
                        }


                        // Commits one sample to all three lists, keeping them the same length, and
                        // resets the pending values so the next sample starts from 0.
                        iTriggeredFromList.Add(TriggeredFrom_T);
                        fCurrentSensedList.Add(Current_T);
                        fVoltageSensedList.Add(Voltage_T);

                        Current_T = 0;
                        Voltage_T = 0;
                        TriggeredFrom_T = 0;
                        SessionsCounter++;

                    }
                }
            }

        } // end using

        // With no kept session this is 0 / 0, so AvgCurrent becomes NaN and the field shows that.
        AvgCurrent = AvgCurrent / NumTreatmentsInHistory;

        // An extra entry is appended and the loop stops before it, so the mean covers exactly the
        // earlier day entries: days with 2, 1 and 3 sessions give the list 2, 1, 3, 1, a sum of 6
        // and i = 3, so 2. With no kept session the single starting entry gives 1 session and 0
        // minutes.
        SessionsPerDayList.Add(1);

        AvgSessions = 0;
        for (i = 0; i < (SessionsPerDayList.Count - 1); i++)
        {
            AvgSessions += SessionsPerDayList[i];
        }
        AvgSessions /= i;

        DurationPerDayList.Add(0);
        AvgDuration = 0;
        for (i = 0; i < (DurationPerDayList.Count - 1); ++i)
        {
            AvgDuration += DurationPerDayList[i];
        }
        AvgDuration /= i;

        // The 0.## format prints at most two decimals without trailing zeros, so 2.3333 shows as
        // 2.33 and 2 as 2.
        InputField_AvgIntensity.text = AvgCurrent.ToString("0.##");
        InputField_AvgMinsDay.text = AvgDuration.ToString("0.##");
        InputField_AvgSessionsDay.text = AvgSessions.ToString("0.##");



    }


    /// <summary>
    /// Uses the current culture's short patterns, so the stored text differs between locales.
    /// </summary>
    public void UpdateTreatmentDateTime()
    {
        TreatmentDate = System.DateTime.Now.ToShortDateString();
        TreatmentTime = System.DateTime.Now.ToShortTimeString();
    }

    /// <summary>
    /// Loads the treatments file into the six parallel lists. Each line is split on commas, and the
    /// text after the first comma goes to each list whose key appears anywhere in the line; the
    /// number parsers accept the space left after the comma. Each End Treatment Block line raises
    /// the count, which keeps its old value when no such line exists. A missing file is written by
    /// UpdateTreatments, which calls back here.
    /// </summary>
    public void GetTreatments()
    {
        int counter = 0;
        if (File.Exists(TreatmentsFile_PathName))
        {
            FileStream fs = new FileStream(TreatmentsFile_PathName, FileMode.Open, FileAccess.Read);
            StreamReader reader_parameters = new StreamReader(fs);
            reader_parameters.BaseStream.Seek(0, SeekOrigin.Begin);
            TreatmentDateList.Clear();
            TreatmentTimeList.Clear();
            DurationList.Clear();
            CurrentList.Clear();
            FrequencyList.Clear();
            PulseWidthList.Clear();

            while ((currentLine = reader_parameters.ReadLine()) != null)
            {
                var splitstring = currentLine.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

                if (currentLine.Contains(@"Date") && splitstring.Length != 0)
                {
                    TreatmentDateList.Add(splitstring[1]);
                }

                if (currentLine.Contains(@"Time") && splitstring.Length != 0)
                {
                    TreatmentTimeList.Add(splitstring[1]);
                }
                if (currentLine.Contains(@"Duration") && splitstring.Length != 0)
                {
                    DurationList.Add(int.Parse(splitstring[1]));
                }
                if (currentLine.Contains(@"Current") && splitstring.Length != 0)
                {
                    // Values containing e are stored as 0.01; others are rounded to two decimals,
                    // so 3.456 becomes 3.46.
                    if (splitstring[1].Contains("e"))
                    {
                        CurrentList.Add(.01f);
                    }
                    else
                    {
                        CurrentList.Add((float)Math.Round(double.Parse(splitstring[1]), 2));
                    }
                }
                if (currentLine.Contains(@"Frequency") && splitstring.Length != 0)
                {
                    FrequencyList.Add(float.Parse(splitstring[1]));
                }
                if (currentLine.Contains(@"Pulse Width") && splitstring.Length != 0)
                {
                    PulseWidthList.Add(float.Parse(splitstring[1]));
                }
                if (currentLine.Contains(@"End Treatment Block"))
                {
                    counter = counter + 1;
                    NumTreatmentsInHistory = counter;
                }
            }

            reader_parameters.Close();

        }
        else
        {
            Debug.Log("no PatientXXX.txt Treatments file found, need to create it, calling UpdateTreatments()");
            UpdateTreatments();
        }
    }



    /// <summary>
    /// Writes ten fixed blocks in the layout GetTreatments reads, six key and value lines plus an
    /// End Treatment Block line each, then reads them back through GetTreatments. Any exception,
    /// such as the file being open elsewhere, is caught and only logged.
    /// </summary>
    public void UpdateTreatments()
    {
        try
        {
            FileStream fs_out = new FileStream(TreatmentsFile_PathName, FileMode.OpenOrCreate, FileAccess.Write);
            StreamWriter file_out = new StreamWriter(fs_out);
            file_out.BaseStream.Seek(0, SeekOrigin.Begin);

            file_out.WriteLine(@"TreatmentDate, 9/10/2023");
            file_out.WriteLine(@"TreatmentTime, 1:02 PM");
            file_out.WriteLine(@"Duration, 20");
            file_out.WriteLine(@"Current, 3");
            file_out.WriteLine(@"Frequency, 130");
            file_out.WriteLine(@"Pulse Width, 100");
            file_out.WriteLine(@"End Treatment Block..........");

            file_out.WriteLine(@"TreatmentDate, 9/11/2023");
            file_out.WriteLine(@"TreatmentTime, 2:12 PM");
            file_out.WriteLine(@"Duration, 30");
            file_out.WriteLine(@"Current, 3.1");
            file_out.WriteLine(@"Frequency, 129");
            file_out.WriteLine(@"Pulse Width, 90");
            file_out.WriteLine(@"End Treatment Block..........");

            file_out.WriteLine(@"TreatmentDate, 9/12/2023");
            file_out.WriteLine(@"TreatmentTime, 3:22 PM");
            file_out.WriteLine(@"Duration, 12");
            file_out.WriteLine(@"Current, 3.2");
            file_out.WriteLine(@"Frequency, 128");
            file_out.WriteLine(@"Pulse Width, 94");
            file_out.WriteLine(@"End Treatment Block..........");

            file_out.WriteLine(@"TreatmentDate, 9/13/2023");
            file_out.WriteLine(@"TreatmentTime, 4:32 PM");
            file_out.WriteLine(@"Duration, 14");
            file_out.WriteLine(@"Current, 3.3");
            file_out.WriteLine(@"Frequency, 131");
            file_out.WriteLine(@"Pulse Width, 92");
            file_out.WriteLine(@"End Treatment Block..........");

            file_out.WriteLine(@"TreatmentDate, 9/14/2023");
            file_out.WriteLine(@"TreatmentTime, 5:42 PM");
            file_out.WriteLine(@"Duration, 15");
            file_out.WriteLine(@"Current, 3.4");
            file_out.WriteLine(@"Frequency, 132");
            file_out.WriteLine(@"Pulse Width, 95");
            file_out.WriteLine(@"End Treatment Block..........");

            file_out.WriteLine(@"TreatmentDate, 9/15/2023");
            file_out.WriteLine(@"TreatmentTime, 6:52 PM");
            file_out.WriteLine(@"Duration, 16");
            file_out.WriteLine(@"Current, 3.5");
            file_out.WriteLine(@"Frequency, 133");
            file_out.WriteLine(@"Pulse Width, 101");
            file_out.WriteLine(@"End Treatment Block..........");


            file_out.WriteLine(@"TreatmentDate, 9/16/2023");
            file_out.WriteLine(@"TreatmentTime, 7:00 PM");
            file_out.WriteLine(@"Duration, 13");
            file_out.WriteLine(@"Current, 3.3");
            file_out.WriteLine(@"Frequency, 134");
            file_out.WriteLine(@"Pulse Width, 107");
            file_out.WriteLine(@"End Treatment Block..........");


            file_out.WriteLine(@"TreatmentDate, 9/17/2023");
            file_out.WriteLine(@"TreatmentTime, 8:09 PM");
            file_out.WriteLine(@"Duration, 18");
            file_out.WriteLine(@"Current, 3.1");
            file_out.WriteLine(@"Frequency, 135");
            file_out.WriteLine(@"Pulse Width, 103");
            file_out.WriteLine(@"End Treatment Block..........");


            file_out.WriteLine(@"TreatmentDate, 9/18/2023");
            file_out.WriteLine(@"TreatmentTime, 9:06 PM");
            file_out.WriteLine(@"Duration, 10");
            file_out.WriteLine(@"Current, 3.2");
            file_out.WriteLine(@"Frequency, 136");
            file_out.WriteLine(@"Pulse Width, 102");
            file_out.WriteLine(@"End Treatment Block..........");


            file_out.WriteLine(@"TreatmentDate, 9/19/2023");
            file_out.WriteLine(@"TreatmentTime, 10:01 PM");
            file_out.WriteLine(@"Duration, 16");
            file_out.WriteLine(@"Current, 3.0");
            file_out.WriteLine(@"Frequency, 137");
            file_out.WriteLine(@"Pulse Width, 101");
            file_out.WriteLine(@"End Treatment Block..........");

            file_out.Flush();
            file_out.Close();
            GetTreatments();
        }
        catch
        {
            Debug.Log(@"UpdateTreatments() error, perhaps sharing violoation due to calling twice in 1 frame");
        }

    }

    /// <summary>
    /// Turns a count into a percentage: 3 of 12 gives 3 / 0.12 = 25. ProgressBarPercentage keeps
    /// the last value shown.
    /// </summary>
    void SetProgressBar(float currentvalue, float maxvalue)
    {
        ProgressBarPercentage = currentvalue / (maxvalue / 100f);
        ProgressBar.BarValue = ProgressBarPercentage;
    }

    /// <summary>
    /// Copies the treatments file into the patient folder as TreatmentLogs.txt, replacing an
    /// earlier copy; UploadFiles passes over any file with that name.
    /// </summary>
    public void DuplicateTreatmentsFile()
    {
        string filecompletepath = PatientFolderPathName + @"TreatmentLogs.txt";
        File.Copy(TreatmentsFile_PathName, filecompletepath, true);
    }

    public void TriggerDoneUploadingFiles()
    {
        Text_PatientTreatmentSync.text = @"Done Uploading" + "\n" + "Files...";
    }


    /// <summary>
    /// Device sync state: 0 idle, 1 set by Clicked_PatientTreatmentSync, 50 calls the error-log
    /// sequence, 99 or more ends the run. Update acts only at 1, 50 and 99 or above, raising 1 to 2
    /// and 50 to 51 itself; it leaves other values as they are.
    /// </summary>
    public int PatientDeviceDataSync;


    // Update is called once per frame
    void Update()
    {
        // Both sync machines move at most one step per frame. Nothing runs until
        // SPUPTestScriptSimple has an instance, and the manufacturing app skips syncing.
        if (SPUPTestScriptSimple.instance == null)
        {
            return;
        }

        if (SPUPTestScriptSimple.instance.Flag_IsManufacturingApp) { return; }


        // GetDeviceData
        if (PatientDeviceDataSync > 0)
        {
            // UpdateCount counts frames spent in the device sync and is shown in Text_UpdateCount.
            UpdateCount++;
            Text_UpdateCount.text = @"DeviceData count: " + UpdateCount.ToString();
            // The state is raised past 1 before the sequence is called, and the same at 50, so
            // each call happens once even though Update runs again next frame.
            if (PatientDeviceDataSync == 1)
            {
                LogFileManager.LogOut("Syncing Files...");
                Text_PatientTreatmentSync.text = @"Syncing" + "\n" + "Files...";
                PatientDeviceDataSync++;
                SPUPTestScriptSimple.instance.Sequence_DEVICE_READ_TREATMENT_DATETIMES();
            }

            if (PatientDeviceDataSync == 50)
            {
                LogFileManager.LogOut("Syncing Files ErrorLogs");
                Text_PatientTreatmentSync.text = @"Syncing" + "\n" + "Files" + "\n" + "ErrorLogs";
                PatientDeviceDataSync++;
                SPUPTestScriptSimple.instance.Sequence_DEVICE_READ_ERRORS();
            }

        }
        // sync done?
        if (PatientDeviceDataSync >= 99)
        {
            // The state goes back to 0 before TriggerUpload, so that call happens once per run.
            UpdateCount = 0;
            
            PatientDeviceDataSync = 0;
            Text_PatientTreatmentSync.text = @"Uploading" + "\n" + "Files";
            S3ExampleUsage.instance.TriggerUpload();
        }


        // This finish check comes before the PatientTreatmentSync > 0 block, so when UploadFiles
        // sets 99, the next frame resets it here before the step ladder below sees it. It also
        // clears PatientDeviceDataSync and fills the bar.
        if (PatientTreatmentSync >= 99)
        {
            LogFileManager.LogOut("data is done being pulled from device");
            PatientDeviceDataSync = 0;
            PatientTreatmentSync = 0;
            Text_PleaseWait.gameObject.SetActive(false);
            Text_PatientTreatmentSync.text = "";
            Text_PatientTreatmentSync.gameObject.SetActive(false);
            SyncImage.gameObject.SetActive(true);
            SetProgressBar(100.0f, 100.0f);
        }


        // One step per frame: 1 checks the network and resets the cursors, 2 updates the label, 3
        // creates PatientData on the server, 4 lists local folders, and 5 calls UploadFiles every
        // frame until it sets 99.
        if (PatientTreatmentSync > 0)
        {
            UpdateCount++;
            Text_UpdateCount.text = @"PatientTreatment count: " + UpdateCount.ToString();
            if (PatientTreatmentSync == 1)
            {
                Text_PleaseWait.gameObject.SetActive(true);
                SetProgressBar(1.0f, 10.0f);


                // check Network connection
                LogFileManager.LogOut("Check NetworkReachability");


                // Only NotReachable stops the run, at state 0 with a message; any other
                // reachability value moves on to state 2.
                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    LogFileManager.LogOut("Network NotReachable");
                    PatientTreatmentSync = 0;
                    Debug.Log("Error. Check internet connection!");
                    Text_PatientTreatmentSync.text = @"No" + "\n" + "Internet" + "\n" + "Connection";
                }
                else
                {
                    // Cursors restart at folder 0, and iPreCurrentFolder at -1 makes UploadFiles
                    // load that folder's file list.
                    iCurrentFolder = 0;
                    jCurrentFile = 0;
                    iPreCurrentFolder = -1;
                    ProgressBarPercentage = 1.0f;
                    PreProgressBarPercentage = 0.0f;
                    PatientTreatmentSync = 2;
                    ProgressBarContainer.gameObject.SetActive(true);
                }
            }
            else if (PatientTreatmentSync == 2)
            {
                LogFileManager.LogOut("TreatmentsManager: internet connectivity detected");
                Text_PatientTreatmentSync.text = @"Synchronizing" + "\n" + "Patient" + "\n" + "Treatments";
                PatientTreatmentSync = 3;
            }
            else if (PatientTreatmentSync == 3)
            {
                try
                {
                    // create folder on server
                    LogFileManager.LogOut("FTP_CreateFolder()");
                    // FTP_CreateFolder catches its own failures, so this step reaches state 4 even
                    // when the folder could not be made.
                    FTP_CreateFolder("ftp.upload-server.example", "FTP_USERNAME_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER", @"PatientData");
                    PatientTreatmentSync = 4;
                }
                catch
                {
                    LogFileManager.LogOut("TreatmentsManager: Error FTP_CreateFolder");
                    PatientTreatmentSync = 0;
                    Text_PatientTreatmentSync.text = @"Error" + "\n" + "Creating" + "\n" + "Folder";
                }

            }
            else if (PatientTreatmentSync == 4)                            //   get folders
            {
                LogFileManager.LogOut("GetDirectories");
                {
                    try
                    {
                        // AllDirectories returns every folder below TreatmentsPathAddress at any
                        // depth, not the root itself. filesLength 0 makes UploadFiles begin by
                        // preparing folder 0.
                        folders = System.IO.Directory.GetDirectories(TreatmentsPathAddress, "*", SearchOption.AllDirectories);
                        SetProgressBar(iCurrentFolder + 1, folders.Length);
                        PatientTreatmentSync = 5;//   go to the next state which is to setup to checking the files in folder
                        jCurrentFile = filesLength = 0;
                        numExistingFiles = 0;
                        Text_NumExistingFiles.text = "0";
                    }
                    catch
                    {
                        LogFileManager.LogOut("TreatmentsManager: Error GetDirectories");
                        PatientTreatmentSync = 0;
                        Text_PatientTreatmentSync.text = @"Error" + "\n" + "Getting" + "\n" + "Directories";
                    }
                }

            }
            else if (PatientTreatmentSync == 5)
            {
                haveFilesToUpload = true;
                UploadFiles();
            }
        }
    }

    /// <summary>
    /// Only stops Update from calling UploadFiles; an upload already running in the background
    /// continues, and the cursors keep their values until the next start resets them.
    /// </summary>
    public void Button_CancelUpload()
    {
        PatientTreatmentSync = 0;
        haveFilesToUpload = false;
    }


    public Text Text_UploadingFile;
    public Text Text_NumExistingFiles;
    /// <summary>
    /// Upload cursors kept between frames: folders from state 4, files as the top-level files of
    /// folder iCurrentFolder, jCurrentFile as the next file in it. iPreCurrentFolder differing from
    /// iCurrentFolder means the file list must be reloaded; filesLength 0 means the folder is not
    /// prepared yet or has no files.
    /// </summary>
    string[] folders;
    string[] files;
    int iCurrentFolder = 0;
    int jCurrentFile = 0;
    int iPreCurrentFolder = -1;
    int filesLength = 0;
    /// <summary>
    /// Files passed over because the server size matched the local size.
    /// </summary>
    int numExistingFiles = 0;
    float PreProgressBarPercentage = 0.0f;
    float ProgressBarPercentage = 1.0f;
    public Text Text_UpdateCount;
    public Text Text_CoRoutineCount;
    /// <summary>
    /// Counters shown in text fields; CoRoutineCount counts UploadFiles calls, which are plain
    /// calls from Update, not coroutines.
    /// </summary>
    public long UpdateCount;
    public long CoRoutineCount;
    bool haveFilesToUpload = false;

    /// <summary>
    /// Set when a folder is prepared and reused for each of its files.
    /// </summary>
    string lastfoldername = "";
    string serverlocalfolderpath = "";
    string pathwithfolder = "";
    /// <summary>
    /// Performs one step of the upload pass per call: prepare a folder, load its file list, handle
    /// a single file, then move the cursors. It returns at once while BoolMutexFileUploading is
    /// set, so each file waits for the previous background upload. Files in folder 0 are walked but
    /// never sent. An exception not caught inside ends the pass at state 0 with an error label.
    /// </summary>
    void UploadFiles()
    {
        CoRoutineCount++;
        Text_CoRoutineCount.text = "CoRoutine: " + CoRoutineCount.ToString();
        Text_UploadingFile.text = "";
        if (BoolMutexFileUploading == false)
        {
            try
            {
                // No folders at all means nothing to send, so the pass ends.
                if (folders.Length != 0)
                {
                    if (filesLength == 0)
                    {
                        // get folder name
                        lastfoldername = System.IO.Path.GetFileName(folders[iCurrentFolder]);
                        // Only folders after the first are created on the server, under
                        // PatientData/ with just their last path part, so nested folders with the
                        // same name share one server folder.
                        serverlocalfolderpath = lastfoldername;
                        pathwithfolder = LogFileManager.PathAddress;
                        if (iCurrentFolder != 0)  // skip out last foldername because it's just patientdata
                        {
                            try
                            {
                                // create folder on server
                                serverlocalfolderpath = @"PatientData/" + lastfoldername;
                                pathwithfolder = LogFileManager.PathAddress + lastfoldername;
                                LogFileManager.LogOut("FTP_CreateFolder: " + serverlocalfolderpath);
                                FTP_CreateFolder("ftp.upload-server.example", "FTP_USERNAME_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER", serverlocalfolderpath);
                            }
                            catch
                            {
                                LogFileManager.LogOut("TreatmentsManager Error FTP_CreateFolder: " + serverlocalfolderpath);
                            }
                        }
                    }


                    // Runs when the cursor has moved to a new folder; a GetFiles failure leaves
                    // filesLength at 0, so the folder is then treated as empty.
                    if (iPreCurrentFolder != iCurrentFolder)
                    {
                        iPreCurrentFolder = iCurrentFolder;
                        filesLength = 0;
                        // get files
                        try
                        {
                            files = System.IO.Directory.GetFiles(folders[iCurrentFolder], @"*", SearchOption.TopDirectoryOnly);
                            filesLength = files.Length;
                        }
                        catch
                        {
                            LogFileManager.LogOut("TreatmentsManager Error GetFiles: " + folders[iCurrentFolder]);
                        }
                    }

                    // The bar shows folder position, not file progress: the third of 12 folders
                    // shows 25 percent.
                    SetProgressBar(iCurrentFolder + 1, folders.Length);

                    if (filesLength > 0)
                    {

                        {
                            // only upload a file if its length is not equal to the file already on the server
                            if (filesLength > 0)
                            {
                                if (jCurrentFile < filesLength)
                                {
                                    Debug.Log("Uploading File: " + files[jCurrentFile]);
                                    LogFileManager.LogOut("Uploading File: " + files[jCurrentFile]);
                                    Text_UploadingFile.text = files[jCurrentFile];
                                    // Files in folder 0 only move the cursor.
                                    if (iCurrentFolder != 0) // disable uploading the first folder
                                    {
                                        try
                                        {
                                            string thefilename = files[jCurrentFile];
                                            // Any path containing TreatmentLogs.txt is passed
                                            // over, which covers the copy made by
                                            // DuplicateTreatmentsFile.
                                            if (thefilename.Contains("TreatmentLogs.txt"))
                                            {
                                                Debug.Log("bypassing old TreatmentLogs.txt file");

                                            }
                                            else
                                            {



                                                // The size query runs on this thread and holds the
                                                // frame until the server answers. Equal sizes count
                                                // the file as present; any difference, including a
                                                // missing server file reported as 0, starts a
                                                // background upload that sets BoolMutexFileUploading
                                                // before returning, so later calls wait. Its result
                                                // is not checked here.
                                                long localfile_length = new FileInfo(thefilename).Length;


                                                long server_length = CheckIfFileExistsOnServer(files[jCurrentFile], "ftp.upload-server.example", "FTP_USERNAME_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER", serverlocalfolderpath);
                                                if (localfile_length == server_length)
                                                {
                                                    numExistingFiles++;
                                                    Text_NumExistingFiles.text = @"#existing files: " + numExistingFiles.ToString();
                                                }
                                                else
                                                {
                                                    FileUploadTaskAsync(thefilename, "ftp.upload-server.example", "FTP_USERNAME_PLACEHOLDER", "FTP_PASSWORD_PLACEHOLDER", serverlocalfolderpath);
                                                }

                                            }

                                        }
                                        catch
                                        {
                                            Debug.Log("Error uploading: " + serverlocalfolderpath + files[jCurrentFile]);
                                            LogFileManager.LogOut("Error uploading: " + serverlocalfolderpath + files[jCurrentFile]);
                                        }
                                        // Counted for every file in folders after the first,
                                        // whatever happened to it.
                                        NumFilesUploaded++;
                                    }
                                    // After the last file the cursor moves to the next folder;
                                    // iPreCurrentFolder keeps the old index, so it differs from
                                    // the new one and the next call reloads the file list. Passing
                                    // the last folder sets state 99 and hides the file label.
                                    jCurrentFile++;
                                    if (jCurrentFile >= filesLength)
                                    {
                                        jCurrentFile = 0;
                                        filesLength = 0;
                                        iPreCurrentFolder = iCurrentFolder;
                                        iCurrentFolder++;
                                        Debug.Log("incrementing folder");

                                        if (iCurrentFolder >= folders.Length)
                                        {
                                            Debug.Log("done with last folder");
                                            LogFileManager.LogOut("done with last folder");
                                            PatientTreatmentSync = 99;
                                            haveFilesToUpload = false;
                                            Text_UploadingFile.gameObject.SetActive(false);
                                        }
                                        else { Debug.Log("last file in this folder"); LogFileManager.LogOut("last file in this folder"); }
                                    }
                                }
                                Debug.Log("end of loop: for (jCurrentFile = 0; jCurrentFile < files.Length..");
                                LogFileManager.LogOut("end of loop: for (jCurrentFile = 0; jCurrentFile < files.Length..");

                            }
                        }
                    }
                    else // filesLength == 0
                    {
                        // An empty folder is passed in one call, and if it was the last one the
                        // pass ends at 99.
                        jCurrentFile = 0;
                        iCurrentFolder++;
                        SetProgressBar(iCurrentFolder + 1, folders.Length);
                        if (iCurrentFolder >= folders.Length)
                        {
                            PatientTreatmentSync = 99;
                        }
                    }

                }
                else
                {
                    PatientTreatmentSync = 99;
                }
            }
            catch
            {
                LogFileManager.LogOut("TreatmentsManager: Error uploading files!");
                PatientTreatmentSync = 0;
                haveFilesToUpload = false;
                Text_PatientTreatmentSync.text = @"Error" + "\n" + "Uploading" + "\n" + "Files";
            }
        }
    }
}
