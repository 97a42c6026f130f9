using System;

namespace GartaNia {
  /// <summary>Routes stream titles and feed texts to the song or message display, showing each
  /// text once until it changes.</summary>
  public sealed class MetadataRouter {
    string lastMessage, lastSong, lastTitle;

    /// <summary>Settings.SharedTitleMode: "Songs", "Messages" or "Ignore".</summary>
    public string Mode = "Messages";
    public event Action<string> Message;
    public event Action<string> Song;

    public void SharedTitle(string title) {
      if (Mode == "Songs") AcceptSong(title);
      else if (Mode == "Messages") Accept(title, ref lastTitle, Message);
    }

    public void AcceptMessage(string text) { Accept(text, ref lastMessage, Message); }
    public void AcceptSong(string text) { Accept(text, ref lastSong, Song); }

    /// <summary>Forgets the last message, song and title, so they show again on the next connection.</summary>
    public void Reset() { lastMessage = lastSong = lastTitle = null; }

    static void Accept(string text, ref string last, Action<string> target) {
      if (string.IsNullOrWhiteSpace(text)) return;
      text = text.Trim();
      if (text == last) return;
      last = text;
      if (target != null) target(text);
    }
  }
}
