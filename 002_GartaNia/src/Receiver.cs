/*
 * Runs one long-running reading task per StartAsync, and that task loops over connections. Each
 * connection requests ICY metadata, strips the metadata blocks, finds a trustworthy first MP3
 * frame, decodes it to float samples, plays them and analyses them. Main and Reserve alternate
 * under the AutoFailover and AutoRecoverMain settings, and Main is probed periodically while
 * Reserve plays. StartAsync and StopAsync first Halt and await the previous task, while Dispose
 * only signals cancellation. Volume and Muted are volatile so the UI thread can change them while
 * the reader uses them.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NLayer;

namespace GartaNia {
  /// <summary>
  /// Plays the Main or Reserve stream: strips the ICY titles out of the MP3, decodes it, feeds the
  /// meters, the phase scope and the Robot 36 decoder, and plays it on the chosen output device.
  /// A failing Main stream switches to Reserve when AutoFailover is on; otherwise the same stream
  /// is tried again after a pause. Events are raised on the reading thread.
  /// </summary>
  public sealed class Receiver : IDisposable {
    /// <summary>
    /// ScopePairs caps each Scope frame at the newest 320 stereo pairs. Ahead is how much audio may
    /// sit buffered before reading pauses.
    /// </summary>
    const int ScopePairs = 320;
    static readonly TimeSpan Ahead = TimeSpan.FromSeconds(2), RetryPause = TimeSpan.FromSeconds(5),
      RecoverEvery = TimeSpan.FromSeconds(60);
    CancellationTokenSource cancel;
    Task worker;
    volatile bool running, muted;
    volatile int volume = 65;

    public event Action<string> Status;
    public event Action<string> ActiveStream;
    public event Action<string, CancellationToken> MetadataStream;
    public event Action<string> SharedTitle;
    public event Action<float, float, float, float> Levels;
    public event Action<StereoScopeFrame> Scope;
    public event Action<SstvEvent> Picture;

    /// <summary>True from the first LIVE status until StopAsync.</summary>
    public bool Running { get { return running; } }
    /// <summary>
    /// The volume is a percentage, and the setter clamps it: 130 stores 100 and -5 stores 0.
    /// </summary>
    public int Volume { get { return volume; } set { volume = Math.Max(0, Math.Min(100, value)); } }
    public bool Muted { get { return muted; } set { muted = value; } }

    /// <summary>
    /// Settings are loaded once per start and passed to the task, so later changes take effect only
    /// on the next StartAsync. The token is also given to StartNew, so a cancel before the task
    /// begins keeps Run from starting.
    /// </summary>
    public async Task StartAsync(string name) {
      await Halt();
      var settings = Settings.Load();
      cancel = new CancellationTokenSource();
      var ct = cancel.Token;
      worker = Task.Factory.StartNew(() => Run(name, settings, ct), ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public async Task StopAsync() {
      await Halt();
      running = false;
      Raise(Levels, 0, 0, 0, 0);
      Raise(Status, "STOPPED");
    }

    /// <summary>Stops at once without waiting for the reading to end (Windows shutdown).</summary>
    public void Dispose() {
      running = false;
      if (cancel != null) cancel.Cancel();
    }

    /// <summary>
    /// The fields are cleared before awaiting, so a second Halt during the wait finds nothing to
    /// stop. Exceptions from the ended task are logged, not rethrown.
    /// </summary>
    async Task Halt() {
      var c = cancel; var w = worker;
      cancel = null; worker = null;
      if (c == null) return;
      c.Cancel();
      try { await w; } catch (Exception e) { Log.Write("Receiver: " + e.Message); }
      c.Dispose();
    }

    void Run(string name, Settings s, CancellationToken ct) {
      // On Main with AutoFailover, a failure moves straight to Reserve with no pause. Otherwise
      // OFF AIR is shown and RetryPause passes; then Reserve goes back to Main if AutoRecoverMain
      // is set, or else the same stream is retried. Connect returning true means Main answered
      // while on Reserve, so the loop reconnects to Main at once.
      while (!ct.IsCancellationRequested) {
        Raise(ActiveStream, name);
        Raise(Status, "CONNECTING · " + name.ToUpperInvariant());
        string reason;
        try {
          if (Connect(name, s, ct)) { name = "Main"; continue; }
          reason = "The stream ended.";
        } catch (Exception e) { reason = e.Message; }
        if (ct.IsCancellationRequested) return;
        Log.Write(name + " stream: " + reason);
        if (name == "Main" && s.AutoFailover) { name = "Reserve"; continue; }
        Raise(Status, "OFF AIR · " + reason);
        // WaitOne returns true when the token is cancelled during the pause, which ends the task
        // at once.
        if (ct.WaitHandle.WaitOne(RetryPause)) return;
        if (name == "Reserve" && s.AutoRecoverMain) name = "Main";
      }
    }

    static HttpWebRequest Open(string url, int timeout) {
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Headers["Icy-MetaData"] = "1";
      request.UserAgent = "GartaNia Desktop Player";
      request.KeepAlive = false;
      // Timeout bounds the wait for the response, and ReadWriteTimeout bounds each read of the
      // body at 15 s.
      request.Timeout = timeout; request.ReadWriteTimeout = 15000;
      return request;
    }

    /// <summary>Plays one connection until it ends (false) or Main answers again while on
    /// Reserve (true); a failure throws.</summary>
    bool Connect(string name, Settings s, CancellationToken ct) {
      string url = name == "Reserve" ? s.ReserveUrl : s.MainUrl, lastTitle = null;
      var request = Open(url, 10000);
      Robot36Decoder decoder = null;
      using (ct.Register(request.Abort))
      using (var response = request.GetResponse())
      using (var output = new WaveOutEvent { DeviceNumber = s.Device })
      try {
        // A missing or malformed icy-metaint leaves metaint at 0, and IcyStream then passes the
        // body through unchanged.
        int metaint; int.TryParse(response.Headers["icy-metaint"], out metaint);
        string station = response.Headers["icy-name"];
        var icy = new IcyStream(response.GetResponseStream(), metaint,
          title => { if (title != lastTitle) { lastTitle = title; Raise(SharedTitle, title); } });
        icy.SkipToFrame();
        var mp3 = new MpegFile(icy);
        int channels = mp3.Channels;
        // Output is 16-bit stereo at the stream's rate, and mono input is duplicated below. A full
        // buffer drops new data instead of blocking.
        var buffered = new BufferedWaveProvider(new WaveFormat(mp3.SampleRate, 16, 2)) {
          BufferDuration = TimeSpan.FromSeconds(5), DiscardOnBufferOverflow = true };
        output.Init(buffered); output.Play();
        if (s.EnableSstv) decoder = new Robot36Decoder(mp3.SampleRate, e => Raise(Picture, e));
        var samples = new float[4608];
        var pcm = new byte[samples.Length * 4];
        bool live = false;
        DateTime probeAt = DateTime.UtcNow + RecoverEvery; Task<bool> probe = null;
        int n;
        // ReadSamples fills interleaved floats, so for stereo 4608 samples make 2304 pairs. For
        // mono, each sample becomes an identical left and right pair.
        while (!ct.IsCancellationRequested && (n = mp3.ReadSamples(samples, 0, samples.Length)) > 0) {
          float[] stereo = samples; int pairs = n / 2;
          if (channels == 1) {
            stereo = new float[n * 2]; pairs = n;
            for (int i = 0; i < n; i++) stereo[2 * i] = stereo[2 * i + 1] = samples[i];
          }
          Measure(stereo, pairs);
          if (decoder != null) decoder.Process(Channel(stereo, pairs, s.DecodeChannel));
          // Playback goes silent when muted, or when QuietPictures is on and the decoder is
          // mid-picture. Meters and the decoder still get the unscaled samples.
          bool quiet = muted || (s.QuietPictures && decoder != null && decoder.Receiving);
          float gain = quiet ? 0 : volume / 100f;
          if (pcm.Length < pairs * 4) pcm = new byte[pairs * 4];
          for (int i = 0; i < pairs * 2; i++) {
            // Each sample is scaled, clamped to -1..1 and written little-endian. For example, 0.5
            // at volume 65 gives 0.325 × 32767 = 10649.275, which rounds to 10649.
            short v = (short)Math.Round(Math.Max(-1, Math.Min(1, stereo[i] * gain)) * 32767);
            pcm[2 * i] = (byte)v; pcm[2 * i + 1] = (byte)(v >> 8);
          }
          buffered.AddSamples(pcm, 0, pairs * 4);
          // The first decoded block marks the connection live. Running turns true, Status shows
          // the stream and station, and MetadataStream receives the stream URL and this task's
          // token.
          if (!live) {
            live = running = true;
            Raise(Status, "LIVE · " + name.ToUpperInvariant() + (string.IsNullOrWhiteSpace(station) ? "" : " · " + station.Trim()));
            var handler = MetadataStream; if (handler != null) handler(url, ct);
          }
          if (name == "Reserve" && s.AutoRecoverMain) {
            // On Reserve with AutoRecoverMain, Main is probed on a background task every
            // RecoverEvery, and the probe is checked once per decoded block. A positive answer
            // ends this connection with true.
            if (probe == null && DateTime.UtcNow >= probeAt) probe = Task.Run(() => Answers(s.MainUrl));
            else if (probe != null && probe.IsCompleted) {
              if (probe.Result) return true;
              probe = null; probeAt = DateTime.UtcNow + RecoverEvery;
            }
          }
          // Reading waits while enough is buffered, so meters and the decoder follow real time.
          while (buffered.BufferedDuration > Ahead && !ct.IsCancellationRequested) Thread.Sleep(20);
        }
        return false;
      } finally {
        if (decoder != null) decoder.Finish();
        output.Stop();
        request.Abort();
      }
    }

    /// <summary>
    /// Main counts as answering when a response arrives within 5 s. Any exception, including the
    /// WebException GetResponse throws for an HTTP error status, counts as no answer.
    /// </summary>
    static bool Answers(string url) {
      try {
        var request = Open(url, 5000);
        using (request.GetResponse()) { request.Abort(); return true; }
      } catch (Exception) { return false; }
    }

    /// <summary>
    /// Levels gets left RMS, right RMS, left peak and right peak. Count is at least 1, so an empty
    /// block reports zeros. For pairs (0.5, -0.5) and (0.5, 0.5), both RMS values are 0.5 and the
    /// right peak is 0.5.
    /// </summary>
    void Measure(float[] stereo, int pairs) {
      double sl = 0, sr = 0; float pl = 0, pr = 0;
      for (int i = 0; i < pairs; i++) {
        float l = stereo[2 * i], r = stereo[2 * i + 1];
        sl += l * l; sr += r * r;
        pl = Math.Max(pl, Math.Abs(l)); pr = Math.Max(pr, Math.Abs(r));
      }
      int count = Math.Max(1, pairs);
      Raise(Levels, (float)Math.Sqrt(sl / count), (float)Math.Sqrt(sr / count), pl, pr);
      int recent = Math.Min(ScopePairs, pairs);
      var frame = new float[recent * 2];
      // With 2304 pairs, the frame copies 640 floats starting at pair 1984.
      Array.Copy(stereo, (pairs - recent) * 2, frame, 0, frame.Length);
      Raise(Scope, new StereoScopeFrame(frame));
    }

    static float[] Channel(float[] stereo, int pairs, string channel) {
      var signal = new float[pairs];
      for (int i = 0; i < pairs; i++)
        signal[i] = channel == "Right" ? stereo[2 * i + 1]
          : channel == "Mono" ? (stereo[2 * i] + stereo[2 * i + 1]) / 2 : stereo[2 * i];
      return signal;
    }

    static void Raise<T>(Action<T> handler, T value) { if (handler != null) handler(value); }
    static void Raise(Action<float, float, float, float> handler, float a, float b, float c, float d) {
      if (handler != null) handler(a, b, c, d);
    }

    /// <summary>The MP3 bytes of an ICY stream: the metadata block after every metaint bytes is
    /// taken out and its StreamTitle handed on. Position counts the MP3 bytes read.</summary>
    sealed class IcyStream : Stream {
      static readonly Regex TitlePattern = new Regex("StreamTitle='(.*?)';", RegexOptions.Singleline);
      readonly Stream source;
      readonly int metaint;
      readonly Action<string> title;
      /// <summary>
      /// untilMeta counts the MP3 bytes left before the next metadata length byte. ahead holds the
      /// bytes SkipToFrame read from the frame start onward, and Read serves them before touching
      /// source.
      /// </summary>
      int untilMeta;
      long position;
      byte[] ahead = new byte[0];
      int aheadAt;

      public IcyStream(Stream source, int metaint, Action<string> title) {
        this.source = source; this.metaint = metaint; this.title = title; untilMeta = metaint;
      }

      public override int Read(byte[] buffer, int offset, int count) {
        if (aheadAt < ahead.Length) {
          int k = Math.Min(count, ahead.Length - aheadAt);
          Buffer.BlockCopy(ahead, aheadAt, buffer, offset, k);
          aheadAt += k;
          return k;
        }
        // At each metaint boundary one length byte follows, and the block is that byte times 16,
        // so a length byte of 2 means a 32-byte block. A length byte of 0 means no metadata this
        // time.
        if (metaint > 0 && untilMeta == 0) {
          int length = source.ReadByte();
          if (length < 0) return 0;
          if (length > 0) Metadata(length * 16);
          untilMeta = metaint;
        }
        // A read never crosses a boundary, so untilMeta reaches exactly 0 when metadata is due.
        int n = source.Read(buffer, offset, metaint > 0 ? Math.Min(count, untilMeta) : count);
        if (metaint > 0) untilMeta -= n;
        position += n;
        return n;
      }

      /// <summary>Reads on to the first Layer III frame header that a header of the same version,
      /// layer and sample rate follows one frame later; Read then starts at that frame. A stream
      /// joined mid-frame would otherwise make the decoder lock onto a false header.</summary>
      public void SkipToFrame() {
        // Scans a 16 KB window. When a candidate's following header lies past the bytes read so
        // far, the unscanned tail moves to the front and more is read. If the source ends without
        // a match, the unscanned bytes become ahead.
        var data = new byte[16384];
        int length = 0, at = 0, n;
        bool found = false;
        while (true) {
          for (; at + 4 <= length; at++) {
            int size = FrameLength(data, at);
            if (size == 0) continue;
            if (at + size + 4 > length) break;
            // The two headers must agree on the version and layer bits (mask 0x1E of byte 1) and
            // the sample-rate bits (mask 0x0C of byte 2), while bitrate and padding may differ.
            found = FrameLength(data, at + size) > 0 && (data[at + 1] & 0x1E) == (data[at + size + 1] & 0x1E)
              && (data[at + 2] & 0x0C) == (data[at + size + 2] & 0x0C);
            if (found) break;
          }
          if (found) break;
          Buffer.BlockCopy(data, at, data, 0, length - at); length -= at; at = 0;
          if ((n = Read(data, length, data.Length - length)) <= 0) break;
          length += n;
        }
        ahead = new byte[length - at];
        Buffer.BlockCopy(data, at, ahead, 0, ahead.Length);
      }

      static readonly int[] Mpeg1Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
        Mpeg2Kbps = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        Mpeg1Rates = { 44100, 48000, 32000 };

      /// <summary>The length of the Layer III frame whose header starts at data[at], or 0 if there
      /// is no such header there (free format, bitrate index 15 and sample rate index 3 are none).</summary>
      static int FrameLength(byte[] data, int at) {
        // The version is bits 4-3 of byte 1: 3 is MPEG-1, 2 is MPEG-2, 0 is MPEG-2.5 and 1 is
        // rejected. Layer bits 2-1 must be 1 for Layer III. The bitrate index is the high nibble
        // of byte 2 and the rate index is bits 3-2.
        int version = (data[at + 1] >> 3) & 3, bitrate = data[at + 2] >> 4, rate = (data[at + 2] >> 2) & 3;
        if (data[at] != 0xFF || (data[at + 1] & 0xE0) != 0xE0 || version == 1 || ((data[at + 1] >> 1) & 3) != 1
          || bitrate == 0 || bitrate == 15 || rate == 3) return 0;
        int sampleRate = Mpeg1Rates[rate] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
        // MPEG-1, bitrate index 9 (128 kbps) at 44100 Hz gives 144000 × 128 / 44100 = 417 bytes,
        // or 418 with the padding bit set.
        return (version == 3 ? 144000 * Mpeg1Kbps[bitrate] : 72000 * Mpeg2Kbps[bitrate]) / sampleRate + ((data[at + 2] >> 1) & 1);
      }

      /// <summary>
      /// Reads exactly length bytes and throws EndOfStreamException if the source ends inside the
      /// block. Trailing NUL padding is trimmed, and a block without StreamTitle raises nothing.
      /// </summary>
      void Metadata(int length) {
        var block = new byte[length];
        for (int done = 0, n; done < length; done += n)
          if ((n = source.Read(block, done, length - done)) <= 0) throw new EndOfStreamException();
        var match = TitlePattern.Match(Encoding.UTF8.GetString(block).TrimEnd('\0'));
        if (match.Success) title(match.Groups[1].Value);
      }

      public override bool CanRead { get { return true; } }
      public override bool CanSeek { get { return false; } }
      public override bool CanWrite { get { return false; } }
      public override long Length { get { throw new NotSupportedException(); } }
      public override long Position { get { return position; } set { throw new NotSupportedException(); } }
      public override void Flush() { }
      public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
      public override void SetLength(long value) { throw new NotSupportedException(); }
      public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
      protected override void Dispose(bool disposing) { if (disposing) source.Dispose(); base.Dispose(disposing); }
    }
  }
}
