/*
 * Holds the receiver's small shared pieces: a stereo measurement frame, a synthesized notification
 * beep, JSON settings and a size-rotated diagnostics log. Settings and Log both write under
 * DataFolder. Load falls back to defaults on any read, parse or validation failure. Save runs
 * Validate first, so a bad URL throws before anything is written to disk. NotificationTone builds
 * its wave once during static initialization and reports playback failures through Log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GartaNia {
  /// <summary>Post-output stereo measurements with a short freshness window.</summary>
  public sealed class StereoScopeFrame {
    public readonly float[] Samples;
    public readonly float Correlation;
    public readonly float Peak;
    /// <summary>
    /// Captured at construction so that Fresh can measure the frame's age in Stopwatch ticks.
    /// </summary>
    readonly long created = Stopwatch.GetTimestamp();

    /// <summary>
    /// Walks the buffer as left/right pairs, and an odd trailing sample is skipped. Correlation is
    /// lr/sqrt(ll·rr), clamped to ±1, and is 0 when either channel's energy is at or below 1e-12.
    /// Example: the pairs (0.5, 0.5) and (−0.2, −0.2) give ll = rr = lr = 0.29, so correlation is 1
    /// and peak is 0.5.
    /// </summary>
    public StereoScopeFrame(float[] interleaved) {
      Samples = interleaved ?? new float[0];
      double ll = 0, rr = 0, lr = 0;
      float peak = 0;
      for (int i = 0; i + 1 < Samples.Length; i += 2) {
        float left = Samples[i], right = Samples[i + 1];
        ll += left * left; rr += right * right; lr += left * right;
        peak = Math.Max(peak, Math.Max(Math.Abs(left), Math.Abs(right)));
      }
      Peak = peak;
      Correlation = ll > 1e-12 && rr > 1e-12
        ? (float)Math.Max(-1, Math.Min(1, lr / Math.Sqrt(ll * rr))) : 0;
    }

    public bool HasSignal { get { return Peak > 0.0001f; } }
    /// <summary>
    /// Dividing the tick difference by Stopwatch.Frequency gives seconds, so this is true for under
    /// 0.9 s after construction.
    /// </summary>
    public bool Fresh {
      get { return (double)(Stopwatch.GetTimestamp() - created) /
          Stopwatch.Frequency < 0.9; }
    }
    /// <summary>
    /// Shared zero-length frame with Peak 0 and Correlation 0, so HasSignal is false.
    /// </summary>
    public static readonly StereoScopeFrame Empty =
      new StereoScopeFrame(new float[0]);
  }

  /// <summary>Short non-intrusive audible cue for new written messages.</summary>
  public static class NotificationTone {
    static readonly MemoryStream wave = MakeWave();
    static readonly System.Media.SoundPlayer player =
      new System.Media.SoundPlayer(wave);

    /// <summary>
    /// Builds a 16-bit mono PCM WAV at 22050 Hz in memory: the RIFF/fmt/data header, then
    /// 22050*3/20 = 3307 samples of an 880 Hz sine. The data size is 3307*2 = 6614 bytes, and the
    /// RIFF size is 36 more. A half-sine envelope makes the tone start and end at zero, with a peak
    /// amplitude of 2100.
    /// </summary>
    static MemoryStream MakeWave() {
      var m = new MemoryStream();
      var w = new BinaryWriter(m);
      w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 22050 * 3 / 20 * 2);
      w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
      w.Write((short)1); w.Write((short)1); w.Write(22050);
      w.Write(22050 * 2); w.Write((short)2); w.Write((short)16);
      w.Write(Encoding.ASCII.GetBytes("data")); w.Write(22050 * 3 / 20 * 2);
      int n = 22050 * 3 / 20;
      for (int i = 0; i < n; i++) {
        double env = Math.Sin(Math.PI * i / n);
        w.Write((short)(Math.Sin(2 * Math.PI * 880 * i / 22050.0) * env * 2100));
      }
      // Rewound so that SoundPlayer reads the header from the first byte.
      m.Position = 0;
      return m;
    }
    public static void Play() {
      // Playback errors are logged and never propagate to the caller.
      try { player.Play(); } catch (Exception e) { Log.Write("Notification: " + e.Message); }
    }
  }

  /// <summary>JSON settings shared by the WinForms process. The file stores no audio or decoded
  /// images, only small control preferences.</summary>
  [DataContract]
  public sealed class Settings {
    public const string MainDefault = "https://gartania.co.uk:8200/stream.mp3";
    public const string ReserveDefault = "https://uk14freenew.listen2myradio.com/live.mp3?typeportmount=s1_15229_stream_193509762/player";
    [DataMember] public string MainUrl = MainDefault;
    [DataMember] public string ReserveUrl = ReserveDefault;
    [DataMember] public bool AutoFailover = true, AutoRecoverMain;
    [DataMember] public int Volume = 65, Device = -1;
    [DataMember] public bool EnableSstv = true, AutoOpen = true, QuietPictures;
    [DataMember] public string DecodeChannel = "Left";
    [DataMember] public bool EnableMessages = true, Tray, MessageSound;
    [DataMember] public int ScrollSpeed = 55;
    [DataMember] public string MessageFeed = string.Empty, SongFeed = string.Empty;
    [DataMember] public string SharedTitleMode = "Messages";
    [DataMember] public string SaveFolder = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "GartaNia");

    /// <summary>
    /// Per-user application data path shared by Settings and Log; Save and Log.Write create it on
    /// demand.
    /// </summary>
    public static string DataFolder {
      get { return Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "MelnoTor", "SelvoNor"); }
    }

    /// <summary>
    /// Any failure, including a missing file, bad JSON or a URL that Validate rejects, yields a
    /// default Settings. The serializer does not run field initializers, so members absent from the
    /// file arrive as type defaults and Validate then repairs them.
    /// </summary>
    public static Settings Load() {
      try { using (var f = File.OpenRead(Path.Combine(DataFolder, "settings.json"))) {
          var s = (Settings)new DataContractJsonSerializer(typeof(Settings)).ReadObject(f);
          s.Validate(); return s; } }
      catch { return new Settings(); }
    }

    /// <summary>
    /// URLs are checked first, so a bad one throws ArgumentException before any other field is
    /// adjusted. Main and reserve URLs are required, while feed URLs may be blank. Values are then
    /// normalized in place: for example, Volume 140 becomes 100, and ScrollSpeed 5 becomes 15.
    /// </summary>
    public void Validate() {
      ValidateUrl(MainUrl); ValidateUrl(ReserveUrl);
      ValidateUrl(MessageFeed, true); ValidateUrl(SongFeed, true);
      Volume = Math.Max(0, Math.Min(100, Volume));
      ScrollSpeed = Math.Max(15, Math.Min(150, ScrollSpeed));
      if (SharedTitleMode != "Songs" && SharedTitleMode != "Messages" && SharedTitleMode != "Ignore")
        SharedTitleMode = "Messages";
      // Any value other than Right or Mono, null included, becomes Left.
      if (DecodeChannel != "Right" && DecodeChannel != "Mono") DecodeChannel = "Left";
      if (string.IsNullOrWhiteSpace(SaveFolder)) SaveFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "GartaNia");
    }
    /// <summary>
    /// Only absolute http or https URIs pass. Unless optional is set, null and blank strings throw
    /// as well.
    /// </summary>
    public static void ValidateUrl(string url, bool optional = false) {
      if (optional && string.IsNullOrWhiteSpace(url)) return;
      Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u) ||
        (u.Scheme != "https" && u.Scheme != "http"))
        throw new ArgumentException("Use a complete http:// or https:// address.");
    }
    /// <summary>
    /// The settings are written to a .tmp file and then swapped in, so settings.json holds either
    /// the old or the new complete content. File.Replace requires an existing target, so the first
    /// save uses Move instead.
    /// </summary>
    public void Save() {
      Validate(); Directory.CreateDirectory(DataFolder);
      string path = Path.Combine(DataFolder, "settings.json"), t = path + ".tmp";
      using (var o = File.Create(t))
        new DataContractJsonSerializer(typeof(Settings)).WriteObject(o, this);
      if (File.Exists(path)) File.Replace(t, path, null); else File.Move(t, path);
    }
    /// <summary>
    /// A shallow copy is enough because every member is a string, int or bool.
    /// </summary>
    public Settings Copy() { return (Settings)MemberwiseClone(); }
  }

  /// <summary>Small rotating diagnostics log. It intentionally contains no audio.</summary>
  public static class Log {
    static readonly object gate = new object();
    /// <summary>
    /// The lock serializes writers. A log over 1048576 bytes is renamed with the current tick count
    /// as suffix before appending. Rotated files last written more than two days ago are deleted
    /// afterwards. Every exception is swallowed.
    /// </summary>
    public static void Write(string message) {
      try { lock (gate) {
        Directory.CreateDirectory(Settings.DataFolder);
        string path = Path.Combine(Settings.DataFolder, "receiver.log");
        if (File.Exists(path) && new FileInfo(path).Length > 1048576)
          File.Move(path, path + "." + DateTime.Now.Ticks);
        File.AppendAllText(path, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        foreach (var old in new DirectoryInfo(Settings.DataFolder).GetFiles("receiver.log.*"))
          if (old.LastWriteTime < DateTime.Now.AddDays(-2)) old.Delete();
      } } catch { }
    }
  }
}
