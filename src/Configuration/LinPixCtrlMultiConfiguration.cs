/*
 * Loads program settings from a JSON file and copies them onto this instance. The file is either
 * given by path or found by trying the listed names in order. Reading uses a resolver that clears
 * every member's ignored flag, so the photocathode override marked JsonIgnore is still read. When
 * no file is found, it cannot be read or the JSON fails to parse, the current values stay unchanged.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Serialization;
using Photonscore.Base.Utils;

namespace LINPixCtrlMulti.Configuration;

public class LinPixCtrlMultiConfiguration
{
    private static readonly string[] SearchNames = new[]
    {
        "LINPixCtrlMulti_config.json",
        "LINPixCtrlMulti.config.json",
        "LINPixCtrlMulti.json",
        "config.json"
    };
    

    /// <summary>
    /// Replace makes the reader build a new list rather than append to the default one.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<SingleLinPixDetectorConfig> Detectors = [];
    public bool TextFieldsScrollable = false;

    /// <summary>
    /// The attribute would hide this flag, but TryReadAll's resolver still reads it from the file.
    /// </summary>
    [JsonIgnore] public bool IgnorePhotocathodeSettingFromConfig = false;

    /// <summary>
    /// Load the configuration from the configuration file.
    /// </summary>
    /// <param name="path">The explicit path of the configuration file. If not set, the configuration file is searched in the current directory.</param>
    public void InterpolateFromConfigJSON(string? path = null)
    {
        path ??= ConfigFileSearch.Find(SearchNames);
        if (!File.Exists(path)) return;

        var loaded = TryReadAll(path);
        if (loaded == null) return;
        
        // The loaded list is taken over whole, so a file with an empty Detectors array leaves no
        // detectors.
        Detectors = loaded.Detectors;
        TextFieldsScrollable = loaded.TextFieldsScrollable;
        IgnorePhotocathodeSettingFromConfig = loaded.IgnorePhotocathodeSettingFromConfig;
    }

    private static LinPixCtrlMultiConfiguration? TryReadAll(string path)
    {
        try
        {
            // FORCE includings members that are marked as ignore!
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new IncludeIgnoredContractResolver()
            };
            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<LinPixCtrlMultiConfiguration>(json, settings);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A malformed or unreadable file yields null, which the caller treats like a missing file.
            return null;
        }
    }
    
    /// <summary>
    /// Needed to force override the JsonIgnore of variables
    /// </summary>
    private sealed class IncludeIgnoredContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);
            // The base sets Ignored for JsonIgnore members; clearing it here handles them like any
            // other field.
            prop.Ignored = false;
            return prop;
        }
    }
}
