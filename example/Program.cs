// The start: does Unity's part and no more. It builds the scene, sends Awake, Start and Update as the
// engine does, clicks the patient-sync button once, runs frames until the sync and upload have ended,
// and prints the UI texts that changed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class Scene
{
    public List<GameObject> Objects = new List<GameObject>();
    public TreatmentsManager Manager;

    // a GameObject for each of the project's scripts, and the UI objects that TreatmentsManager's fields refer to
    public Scene(string rootFolderName, string serviceURL, string bucketName)
    {
        Add<DataFolderManager>();
        Add<SPUPTestScriptSimple>();
        S3ExampleUsage uploader = Add<S3ExampleUsage>();
        uploader.ServiceURL = serviceURL;
        uploader.BucketName = bucketName;
        Manager = Add<TreatmentsManager>();
        Manager.RootFolderName = rootFolderName;
        foreach (FieldInfo field in typeof(TreatmentsManager).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (field.FieldType == typeof(GameObject))
            {
                field.SetValue(Manager, new GameObject());
            }
            else if (field.FieldType.IsSubclassOf(typeof(MonoBehaviour)))
            {
                GameObject uiObject = new GameObject();
                Objects.Add(uiObject);
                field.SetValue(Manager, uiObject.AddComponent(field.FieldType));
            }
        }
        Send("Awake");
        Send("Start");
    }

    T Add<T>() where T : MonoBehaviour
    {
        GameObject gameObject = new GameObject();
        Objects.Add(gameObject);
        return gameObject.AddComponent<T>();
    }

    public void Send(string methodName)
    {
        foreach (GameObject gameObject in Objects)
        {
            gameObject.SendMessage(methodName);
        }
    }

    // sends Update once a frame until done() holds or the time runs out
    public void RunFrames(Func<bool> done, int timeoutSeconds = 60)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < timeoutSeconds)
        {
            Send("Update");
            Thread.Sleep(16);
        }
    }

    // the texts of the UI objects that TreatmentsManager's fields refer to
    public Dictionary<string, string> Texts()
    {
        Dictionary<string, string> texts = new Dictionary<string, string>();
        foreach (FieldInfo field in typeof(TreatmentsManager).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            object uiObject = field.GetValue(Manager);
            if (uiObject is Text)
            {
                texts[field.Name] = ((Text)uiObject).text;
            }
            else if (uiObject is InputField)
            {
                texts[field.Name] = ((InputField)uiObject).text;
            }
        }
        return texts;
    }
}

public static class Program
{
    // Example.exe RootFolderName DeviceFolder S3ServiceURL Bucket
    public static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.WriteLine("usage: Example.exe RootFolderName DeviceFolder S3ServiceURL Bucket");
            return 2;
        }
        StimulatorDevice.StorageFolder = args[1];
        Scene scene = new Scene(args[0], args[2], args[3]);
        Dictionary<string, string> before = scene.Texts();
        scene.Manager.Clicked_PatientTreatmentSync();
        scene.RunFrames(() => scene.Manager.PatientDeviceDataSync == 0 && !S3ExampleUsage.instance.IsUploading);
        foreach (KeyValuePair<string, string> text in scene.Texts())
        {
            if (text.Value != before[text.Key])
            {
                Console.WriteLine(text.Key + ": " + text.Value.Replace("\n", " "));
            }
        }
        return 0;
    }
}
