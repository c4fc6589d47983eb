using UnityEngine;

public class DataFolderManager : MonoBehaviour
{
    public static DataFolderManager instance;

    void Awake()
    {
        instance = this;
    }

    // the value that follows "key": on a JSON line, without quotes, blanks or a trailing comma
    public string GetValueFollowingStringInJSON(string line, string key)
    {
        string keyString = "\"" + key + "\":";
        int index = line.IndexOf(keyString);
        if (index < 0)
        {
            return "";
        }
        return line.Substring(index + keyString.Length).Trim().TrimEnd(',').Trim().Trim('"');
    }
}
