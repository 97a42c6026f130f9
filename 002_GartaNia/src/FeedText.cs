/*
 * Pulls the current song out of a feed body. Text starting with "{" or "[" is parsed as JSON and
 * read either as a SHOUTcast stats object through its songtitle, or as an Icecast status document
 * through icestats.source. Anything else, and JSON that fails to parse, falls back to the first
 * non-blank line. For Icecast, the source whose listen URL path equals mount is used, or the first
 * source when none matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GartaNia {
  /// <summary>Reads the current song from a SHOUTcast or Icecast status response or a plain-text feed.</summary>
  public static class FeedText {
    public static string CurrentSong(string text, string mount) {
      if (string.IsNullOrWhiteSpace(text)) return null;
      string trimmed = text.Trim();
      if (trimmed.StartsWith("{") || trimmed.StartsWith("[")) {
        object json;
        try { json = new JavaScriptSerializer().DeserializeObject(trimmed); }
        catch (Exception) { return FirstLine(text); }
        var root = json as IDictionary<string, object>;
        // A top-level JSON array deserializes to an object array rather than a dictionary, so it
        // yields null here instead of falling back to the first line.
        if (root == null) return null;
        object value;
        // SHOUTcast: /stats?sid=N&json=1
        if (root.TryGetValue("songtitle", out value)) return value as string;
        // Icecast: /status-json.xsl, where source is one object or an array of them.
        var stats = root.TryGetValue("icestats", out value) ? value as IDictionary<string, object> : null;
        if (stats == null || !stats.TryGetValue("source", out value)) return null;
        var sources = new List<IDictionary<string, object>>();
        if (value is IDictionary<string, object>) sources.Add((IDictionary<string, object>)value);
        else if (value is IEnumerable) foreach (object s in (IEnumerable)value) {
          var source = s as IDictionary<string, object>; if (source != null) sources.Add(source);
        }
        if (sources.Count == 0) return null;
        var chosen = sources.Find(s => MountOf(s) == mount) ?? sources[0];
        string artist = Field(chosen, "artist"), title = Field(chosen, "title");
        // Artist and title both non-empty give "Artist - Title". Otherwise the title alone is
        // returned, which can be an empty string but not null.
        return artist.Length > 0 && title.Length > 0 ? artist + " - " + title : title;
      }
      return FirstLine(text);
    }

    static string MountOf(IDictionary<string, object> source) {
      Uri listen;
      return Uri.TryCreate(Field(source, "listenurl"), UriKind.Absolute, out listen) ? listen.AbsolutePath : null;
    }

    static string Field(IDictionary<string, object> source, string name) {
      object value;
      return source.TryGetValue(name, out value) && value != null ? Convert.ToString(value).Trim() : string.Empty;
    }

    static string FirstLine(string text) {
      foreach (string line in text.Split('\n'))
        if (!string.IsNullOrWhiteSpace(line)) return line.Trim();
      return null;
    }
  }
}
