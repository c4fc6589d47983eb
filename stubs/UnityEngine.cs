// Stand-in for the Unity engine, which can't run here: only the members that the project's code
// calls, plain. GameObject.SendMessage lets the start send Awake, Start and Update as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        public bool activeSelf = true;
        List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject gameObject
        {
            get { return this; }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            return (T)AddComponent(typeof(T));
        }

        public MonoBehaviour AddComponent(Type type)
        {
            MonoBehaviour component = (MonoBehaviour)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        // calls the method of that name on each script of this object; an exception is logged, as the engine does
        public void SendMessage(string methodName)
        {
            // A script without the method is skipped silently here. Unity, by default, logs an
            // error when no script on the object has a method of that name.
            foreach (MonoBehaviour component in components)
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try
                {
                    if (method != null)
                    {
                        method.Invoke(component, null);
                    }
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogError(ex.InnerException);
                }
            }
        }
    }

    public class MonoBehaviour
    {
        public GameObject gameObject;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public enum RuntimePlatform
    {
        WindowsEditor,
        WindowsPlayer,
        Android
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        public static RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
        /// <summary>
        /// These are settable fields here, so tests can repoint them. In Unity, persistentDataPath
        /// and internetReachability are read-only properties.
        /// </summary>
        public static string persistentDataPath = Environment.CurrentDirectory;
        public static string dataPath = Environment.CurrentDirectory;
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
    }

    public class Image : MonoBehaviour
    {
    }

    public class InputField : MonoBehaviour
    {
        public string text = "";
    }
}

// only compiled: nothing starts the coroutines that use these
namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string data, string fileName)
        {
        }
    }

    public class UploadHandlerRaw
    {
        public UploadHandlerRaw(byte[] data)
        {
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success
        }

        public Result result;
        public string error;
        public UploadHandlerRaw uploadHandler;

        public UnityWebRequest(string url, string method)
        {
        }

        public static UnityWebRequest Post(string url, List<IMultipartFormSection> multipartFormSections)
        {
            return new UnityWebRequest(url, "POST");
        }

        public object SendWebRequest()
        {
            // Returns null and sends nothing, whereas Unity returns an async operation that
            // performs the request.
            return null;
        }

        public void Dispose()
        {
        }
    }
}
