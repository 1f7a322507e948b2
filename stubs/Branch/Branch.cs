// Stand-in for the Branch Metrics Unity SDK (Branch, BranchUniversalObject, BranchContentMetadata, BranchLinkProperties,
// BranchData): a link carries its parameters in its query string, https://app.link.invalid/[alias]?key=value&...
// (the Branch link data: $ keys for the content, ~ keys for the link properties, custom keys as they are).
// getShortURL makes such a link; initSession resolves Branch.StartLink (the link the app was started with; the Player
// sets it from its argument) into the content object and link properties, as the SDK does for a clicked link
// (custom keys and the +click data go to the content metadata, $ keys to the control parameters).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public delegate void BranchCallbackWithBranchUniversalObject(BranchUniversalObject universalObject, BranchLinkProperties linkProperties, string error);
public delegate void BranchCallbackWithUrl(string url, string error);

public class Branch : MonoBehaviour
{
    public const string LinkBase = "https://app.link.invalid/";

    public static string StartLink { get; set; }

    public static void initSession(BranchCallbackWithBranchUniversalObject callback)
    {
        var link = StartLink;
        FrameLoop.Post(() =>
        {
            var buo = new BranchUniversalObject();
            var props = new BranchLinkProperties();
            if (!string.IsNullOrEmpty(link))
            {
                var data = Resolve(link);
                if (data == null) { callback(null, null, "Could not resolve the link " + link); return; }
                Debug.Log("[Branch] session opened from " + link);
                buo.Load(data);
                props.Load(data);
            }
            callback(buo, props, null);
        });
    }

    /// <summary>
    /// The link is built here from the data alone, with no request, and the callback's error is
    /// always null; the SDK gets its short links from Branch's servers and can call back with an
    /// error.
    /// </summary>
    public static void getShortURL(BranchUniversalObject universalObject, BranchLinkProperties linkProperties, BranchCallbackWithUrl callback)
    {
        var data = universalObject.LinkData().Concat(linkProperties.LinkData()).Where(p => !string.IsNullOrEmpty(p.Value));
        var url = LinkBase + Uri.EscapeDataString(linkProperties.alias ?? "") + "?" +
                  string.Join("&", data.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        FrameLoop.Post(() => callback(url, null));
    }

    // The link data a click on the link gives: its parameters and the click's own (+clicked_branch_link, +click_timestamp).
    public static Dictionary<string, string> Resolve(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return null;
        var data = new Dictionary<string, string>();
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            data[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
        }
        data["+clicked_branch_link"] = data.Count > 0 ? "true" : "false";
        data["+click_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        data["~referring_link"] = link;
        return data;
    }
}

public class BranchContentMetadata
{
    public Dictionary<string, string> customMetadata = new Dictionary<string, string>();

    public BranchContentMetadata AddCustomMetadata(string key, string value)
    {
        customMetadata[key] = value;
        return this;
    }


    public string ToJsonString() => JsonConvert.SerializeObject(customMetadata);
}

public class BranchUniversalObject
{
    public string canonicalIdentifier = "";
    public string canonicalUrl = "";
    public string title = "";
    public string contentDescription = "";
    public string imageUrl = "";
    public List<string> keywords = new List<string>();
    public BranchContentMetadata metadata = new BranchContentMetadata();

    internal IEnumerable<KeyValuePair<string, string>> LinkData()
    {
        yield return new KeyValuePair<string, string>("$canonical_identifier", canonicalIdentifier);
        yield return new KeyValuePair<string, string>("$canonical_url", canonicalUrl);
        yield return new KeyValuePair<string, string>("$og_title", title);
        yield return new KeyValuePair<string, string>("$og_description", contentDescription);
        yield return new KeyValuePair<string, string>("$og_image_url", imageUrl);
        yield return new KeyValuePair<string, string>("$keywords", string.Join(",", keywords));
        foreach (var p in metadata.customMetadata) yield return p;
    }

    internal void Load(Dictionary<string, string> data)
    {
        string Get(string key) => data.TryGetValue(key, out var v) ? v : "";
        canonicalIdentifier = Get("$canonical_identifier");
        canonicalUrl = Get("$canonical_url");
        title = Get("$og_title");
        contentDescription = Get("$og_description");
        imageUrl = Get("$og_image_url");
        keywords = Get("$keywords").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var p in data.Where(p => !p.Key.StartsWith("$") && !p.Key.StartsWith("~"))) metadata.AddCustomMetadata(p.Key, p.Value);
    }

    public string ToJsonString() => JsonConvert.SerializeObject(new Dictionary<string, object>
    {
        ["$canonical_identifier"] = canonicalIdentifier, ["$canonical_url"] = canonicalUrl, ["$og_title"] = title,
        ["$og_description"] = contentDescription, ["$og_image_url"] = imageUrl, ["$keywords"] = keywords,
        ["metadata"] = metadata.ToJsonString(),
    });
}

public class BranchLinkProperties
{
    public List<string> tags = new List<string>();
    public string feature = "";
    public string alias = "";
    public string channel = "";
    public string stage = "";
    public int matchDuration;
    public Dictionary<string, string> controlParams = new Dictionary<string, string>();

    internal IEnumerable<KeyValuePair<string, string>> LinkData()
    {
        yield return new KeyValuePair<string, string>("~feature", feature);
        yield return new KeyValuePair<string, string>("~channel", channel);
        yield return new KeyValuePair<string, string>("~stage", stage);
        yield return new KeyValuePair<string, string>("~tags", string.Join(",", tags));
        if (matchDuration > 0) yield return new KeyValuePair<string, string>("~duration", matchDuration.ToString());
        foreach (var p in controlParams) yield return p;
    }

    internal void Load(Dictionary<string, string> data)
    {
        string Get(string key) => data.TryGetValue(key, out var v) ? v : "";
        feature = Get("~feature");
        channel = Get("~channel");
        stage = Get("~stage");
        tags = Get("~tags").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        int.TryParse(Get("~duration"), out matchDuration);
        foreach (var p in data.Where(p => p.Key.StartsWith("$"))) controlParams[p.Key] = p.Value;
    }

    public string ToJsonString() => JsonConvert.SerializeObject(new Dictionary<string, object>
    {
        ["~tags"] = tags, ["~feature"] = feature, ["~alias"] = alias, ["~channel"] = channel, ["~stage"] = stage,
        ["~duration"] = matchDuration, ["control_params"] = controlParams,
    });
}

// The Branch settings asset (Resources/BranchData): the keys the app uses.
public class BranchData : ScriptableObject
{
    public string liveBranchKey = "";
}
