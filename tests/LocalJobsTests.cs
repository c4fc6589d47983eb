using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests the manager's local file work over a temp folder, with no network. The cases are the
/// default treatments file, parsing a patients file, turning a JSON treatment log into sessions
/// with averages, the date range, and the patient folder. xUnit makes a new instance per test, so
/// the field initializer gives each test its own scene and folder.
/// </summary>
public class LocalJobsTests
{
    Scene scene = new Scene(TestFolder.Make() + "/data/", "", "bucket");

    [Fact]
    public void GetTreatmentsWritesTheDefaultFileOnANewFolder()
    {
        scene.Manager.GetTreatments();

        Assert.True(File.Exists(scene.Manager.RootFolderName + "Patient001.txt"));
        Assert.Equal(10, scene.Manager.NumTreatmentsInHistory);
        Assert.Equal(10, scene.Manager.PulseWidthList.Count);
        Assert.Equal(" 9/11/2023", scene.Manager.TreatmentDateList[1]);
        Assert.Equal(3.1f, scene.Manager.CurrentList[1]);
    }

    [Fact]
    public void GetTreatmentsReadsThePatientsFile()
    {
        File.WriteAllText(scene.Manager.TreatmentsFile_PathName, "TreatmentDate, 12/1/2026\nTreatmentTime, 9:30 AM\nDuration, 25\nCurrent, 2.456\nFrequency, 120\nPulse Width, 80\nEnd Treatment Block..........\n"
            + "TreatmentDate, 12/2/2026\nTreatmentTime, 7:05 PM\nDuration, 5\nCurrent, 1e-05\nFrequency, 140\nPulse Width, 60\nEnd Treatment Block..........\n");
        scene.Manager.GetTreatments();

        Assert.Equal(2, scene.Manager.NumTreatmentsInHistory);
        // The values are expected to keep the space that follows the comma in each line.
        Assert.Equal(new[] { " 12/1/2026", " 12/2/2026" }, scene.Manager.TreatmentDateList);
        Assert.Equal(new[] { " 9:30 AM", " 7:05 PM" }, scene.Manager.TreatmentTimeList);
        Assert.Equal(new[] { 25, 5 }, scene.Manager.DurationList);
        // Currents are expected at two decimals: 2.456 gives 2.46, and 1e-05 is expected as 0.01
        // rather than 0.
        Assert.Equal(new[] { 2.46f, 0.01f }, scene.Manager.CurrentList);
        Assert.Equal(new[] { 120f, 140f }, scene.Manager.FrequencyList);
        Assert.Equal(new[] { 80f, 60f }, scene.Manager.PulseWidthList);
    }

    // samples 10 s apart from the given second of the hour
    static string Samples(string date, int hour, int firstSecond, int count, int current)
    {
        StringBuilder samples = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            // For firstSecond 5 and 12 samples, the last sample has second 115, which is written
            // as minute 01 and second 55.
            int second = firstSecond + 10 * i;
            samples.AppendFormat("{{\n\"DateTime\": \"{0}T{1:00}:{2:00}:{3:00}Z\",\n\"TriggeredFrom\": 1,\n\"fVoltageSensed\": 4.5,\n\"fCurrentSensed\": {4}\n}},\n", date, hour, second / 60, second % 60, current);
        }
        return samples.ToString();
    }

    // sessions of 1, 2, 1 and 0 minutes over two days; the last is a single sample on lastDate
    string WriteLog(string lastDate)
    {
        string path = scene.Manager.RootFolderName + "TreatmentLog.txt";
        // The four blocks are at least an hour apart, and their currents are 2, 4, 6 and 1.
        File.WriteAllText(path, "{\n\"TreatmentSamples\": [\n" + Samples("2026-12-01", 10, 0, 6, 2) + Samples("2026-12-01", 11, 5, 12, 4)
            + Samples("2026-12-02", 9, 3, 6, 6) + Samples(lastDate, 10, 7, 1, 1) + "]\n}\n");
        return path;
    }

    void AssertAverages(string intensity, string minsDay, string sessionsDay)
    {
        Assert.Equal(intensity, scene.Manager.InputField_AvgIntensity.text);
        Assert.Equal(minsDay, scene.Manager.InputField_AvgMinsDay.text);
        Assert.Equal(sessionsDay, scene.Manager.InputField_AvgSessionsDay.text);
    }

    [Fact]
    public void ParseTreatmentLogsToSessionsAveragesTheSessions()
    {
        scene.Manager.ParseTreatmentLogsToSessions(WriteLog("2026-12-02"));

        Assert.Equal(new[] { "2026-12-01", "2026-12-01", "2026-12-02", "2026-12-02" }, scene.Manager.TreatmentDateList);
        // Each session is expected to carry its first sample's date and time.
        Assert.Equal(new[] { "10:00:00", "11:00:05", "09:00:03", "10:00:07" }, scene.Manager.TreatmentTimeList);
        // The intensity is (2+4+6+1)/4 = 3.25. The 4 minutes over 2 days give 2, and 4 sessions
        // over 2 days give 2.
        AssertAverages("3.25", "2", "2");

        // a session dated 2000 is left out
        scene.Manager.ParseTreatmentLogsToSessions(WriteLog("2000-01-01"));
        Assert.Equal(3, scene.Manager.NumTreatmentsInHistory);
        // Without the last session the intensity is (2+4+6)/3 = 4. The minutes are still 4 over 2
        // days, and 3 sessions over 2 days give 1.5.
        AssertAverages("4", "2", "1.5");
    }

    [Fact]
    public void ParseTreatmentLogsToSessionsKeepsTheDateRange()
    {
        scene.Manager.Text_StartDate.text = "12/1/2026";
        scene.Manager.DateRangeStartYear = scene.Manager.DateRangeEndYear = 2026;
        scene.Manager.DateRangeStartMonth = scene.Manager.DateRangeEndMonth = 12;
        scene.Manager.DateRangeStartDay = scene.Manager.DateRangeEndDay = 1;
        scene.Manager.ParseTreatmentLogsToSessions(WriteLog("2026-12-02"));

        Assert.Equal(2, scene.Manager.NumTreatmentsInHistory);
        // Only the two sessions of 12/1 remain: (2+4)/2 = 3, 1+2 = 3 minutes, and 2 sessions over
        // one day.
        AssertAverages("3", "3", "2");

        // ClearDateRange is expected to empty the start text and zero the range fields.
        scene.Manager.ClearDateRange();
        Assert.Equal("", scene.Manager.Text_StartDate.text);
        Assert.Equal(0, scene.Manager.DateRangeEndDay);
    }

    [Fact]
    public void PatientFolderHoldsTheSessionFileAndTheTreatmentsCopy()
    {
        scene.Manager.GetTreatments();
        scene.Manager.UpdatePatientNameFolder(7);
        scene.Manager.DuplicateTreatmentsFile();

        string folder = scene.Manager.RootFolderName + "Patient_007/";
        string[] sessionFiles = Directory.GetFiles(folder, "Patient_007_*s.txt");
        Assert.Single(sessionFiles);
        Assert.StartsWith("Patient 007 session created ", File.ReadAllText(sessionFiles[0]));
        Assert.Equal(File.ReadAllText(scene.Manager.TreatmentsFile_PathName), File.ReadAllText(folder + "TreatmentLogs.txt"));

        // on Android the folder is made under the app's data path
        string appData = TestFolder.Make();
        Application.platform = RuntimePlatform.Android;
        try
        {
            scene.Manager.UpdatePatientNameFolder(8);
        }
        finally
        {
            // Application.platform is shared static state, so it is reset even if the call throws.
            Application.platform = RuntimePlatform.WindowsPlayer;
        }
        Assert.Single(Directory.GetFiles(appData + "/Patient_008", "Patient_008_*s.txt"));
    }
}
