/*
 * The configuration store over the app's SharedPreferences. Preferences hold strings: a
 * dictionary or a list of dictionaries is kept as its JSON text under the name.
 */
using System.Text.Json;
using Android.Content;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Android.PrxConfig;

public class PrxConfig_Android : IPrxConfigHandler
{
    readonly ISharedPreferences preferences;

    public PrxConfig_Android(ISharedPreferences sharedPreferences = null)
    {
        Context context = global::Android.App.Application.Context;
        preferences = sharedPreferences ?? context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);
    }

    public void GetValue(string Name, out string Value)
    {
        Value = preferences.GetString(Name, null);
    }

    public void SetValue(string Name, string Value)
    {
        preferences.Edit().PutString(Name, Value).Apply();
    }

    public void GetValue(string Name, out Dictionary<string, string> Value)
    {
        string json = preferences.GetString(Name, null);
        Value = json == null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(json);
    }

    public void SetValue(string Name, Dictionary<string, string> Value)
    {
        preferences.Edit().PutString(Name, JsonSerializer.Serialize(Value)).Apply();
    }

    public void GetValue(string Name, out List<Dictionary<string, string>> Value)
    {
        string json = preferences.GetString(Name, null);
        Value = json == null ? new List<Dictionary<string, string>>() : JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json);
    }

    public void SetValue(string Name, List<Dictionary<string, string>> Value)
    {
        preferences.Edit().PutString(Name, JsonSerializer.Serialize(Value)).Apply();
    }

    public void RemoveValue(string Name)
    {
        preferences.Edit().Remove(Name).Apply();
    }

    // The user's own preferences are kept with the rest.
    public void GetUserPreferenceValue(string Name, out string Value)
    {
        GetValue(Name, out Value);
    }

    public void SetUserPreferenceValue(string Name, string Value)
    {
        SetValue(Name, Value);
    }

    public void Save()
    {
        // do nothing: each change is applied as it is made.
    }

    public void Reload()
    {
        // do nothing: the preferences are read where they are kept.
    }
}
