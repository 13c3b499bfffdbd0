using DorvaVia.Client.Compat;
using DorvaVia.Core.Api;
using System.Globalization;
using System.Windows;

namespace DorvaVia.Client.Services;

/// <summary>Turns the server's codes into sentences, and has the sentences in every language.</summary>
public static class Loc
{
    private static readonly Dictionary<string, string> Strings = [];

    /// <summary>Collects the strings out of the dictionaries MergeTo just applied. Take them from there, not from the application's own list: merged dictionaries do not show up in it.</summary>
    public static void Load(ResourceDictionary resources)
    {
        // Recurse rather than walking one level, which would only see the defaults.
        foreach (ResourceDictionary d in resources.MergedDictionaries) Load(d);
        foreach (var key in resources.Keys)
            if (key is string k && resources[k] is string s)
                Strings[k] = s;
    }

    /// <summary>Looks the key up and fills in any numbers it uses. Falls back to the key itself.</summary>
    public static string T(string key, params object[] args)
        => Strings.TryGetValue(key, out var s) ? args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, s, args) : s : key;

    /// <summary>The server names each error with a code. A code this version does not know gets the server's own sentence.</summary>
    public static string Api(ApiException e)
        => Strings.TryGetValue("Api_" + e.Code, out var s) ? s : (Strings.TryGetValue("Api_server_error", out var fallback) ? fallback : e.Message);

    /// <summary>Whether there is a key, for when a code has a sentence of its own.</summary>
    public static bool Has(string key) => Strings.ContainsKey(key);

    /// <summary>What the server is refusing a line for, in words we have, or the code itself when the version that wrote it carried a reason this one does not know.</summary>
    public static string Reason(string code)
        => string.IsNullOrEmpty(code)
            ? ""
            : Strings.TryGetValue("Reason_" + code, out var s) ? s : code;
}
