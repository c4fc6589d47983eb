// Stand-in for the stimulator on the serial line, which can't be had here: it answers the app's two
// reads with the files of a folder that plays the device's storage.
using System.IO;

public static class StimulatorDevice
{
    public static string StorageFolder = "device";

    public static byte[] ReadTreatmentLog()
    {
        return File.ReadAllBytes(Path.Combine(StorageFolder, "TreatmentLog.txt"));
    }

    public static byte[] ReadErrorLog()
    {
        return File.ReadAllBytes(Path.Combine(StorageFolder, "ErrorLog.txt"));
    }
}
