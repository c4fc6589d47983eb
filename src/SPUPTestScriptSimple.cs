/*
 * Performs the sync's two device reads. Each sequence copies one log from StimulatorDevice into a
 * DeviceData folder under TreatmentsManager's treatments path. It then moves
 * TreatmentsManager.PatientDeviceDataSync on, to 50 after the treatment log and to 99 after the
 * error log.
 */
using System.IO;
using UnityEngine;

public class SPUPTestScriptSimple : MonoBehaviour
{
    public static SPUPTestScriptSimple instance;

    public bool Flag_IsManufacturingApp = false;

    void Awake()
    {
        instance = this;
    }

    // copies the device's treatment log, unchanged, to the DeviceData folder
    public void Sequence_DEVICE_READ_TREATMENT_DATETIMES()
    {
        // CreateDirectory returns the folder when it already exists, so either sequence can run
        // first.
        string folder = Directory.CreateDirectory(Path.Combine(TreatmentsManager.instance.TreatmentsPathAddress, "DeviceData")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "TreatmentLog.txt"), StimulatorDevice.ReadTreatmentLog());
        LogFileManager.LogOut("SPUPTestScriptSimple: treatment log read");
        TreatmentsManager.instance.PatientDeviceDataSync = 50;
    }

    // copies the device's error log, unchanged, to the DeviceData folder
    public void Sequence_DEVICE_READ_ERRORS()
    {
        string folder = Directory.CreateDirectory(Path.Combine(TreatmentsManager.instance.TreatmentsPathAddress, "DeviceData")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "ErrorLog.txt"), StimulatorDevice.ReadErrorLog());
        LogFileManager.LogOut("SPUPTestScriptSimple: error log read");
        TreatmentsManager.instance.PatientDeviceDataSync = 99;
    }
}
