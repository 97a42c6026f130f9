/*
 * Drives Receiver against a LoopbackServer that replays a test MP3 as an ICY stream with a title
 * in its first metadata block. The tests cover playback through to a decoded picture compared with
 * a reference image, joining partway into the file, and failover from a dead main URL; each saves
 * settings before StartAsync and polls with Wait.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GartaNia;
using Xunit;

namespace Tests {
  public class ReceiverTests {
    /// <summary>
    /// Audio bytes between metadata blocks; it is advertised in icy-metaint only when the request
    /// carries Icy-MetaData: 1.
    /// </summary>
    const int Metaint = 8192;
    const string Title = "GartaNia - Test Card Robot 36";

    public ReceiverTests() { TestProfile.Use(); }

    /// <summary>Serves the test MP3 twice over from byte start on as an ICY stream, with the title
    /// in the first metadata block when the client asks for metadata.</summary>
    static void Serve(HttpListenerContext c, int start) {
      byte[] mp3 = File.ReadAllBytes(TestProfile.Data("robot36.mp3"));
      bool icy = c.Request.Headers["Icy-MetaData"] == "1";
      c.Response.ContentType = "audio/mpeg";
      c.Response.Headers["icy-name"] = "Loopback Station";
      if (icy) c.Response.Headers["icy-metaint"] = Metaint.ToString();
      var body = new MemoryStream();
      // Doubling the file means a start offset up to its length still leaves at least one whole
      // copy to serve.
      byte[] audio = mp3.Concat(mp3).Skip(start).ToArray();
      for (int at = 0; at < audio.Length; at += Metaint) {
        body.Write(audio, at, Math.Min(Metaint, audio.Length - at));
        if (!icy) continue;
        byte[] text = Encoding.UTF8.GetBytes(at == 0 ? "StreamTitle='" + Title + "';" : "");
        // Each block is a length byte counting 16-byte units, then the zero-padded text: the title
        // text is 13 + 29 + 2 = 44 bytes, so (44 + 15) / 16 = 3 and 4 zero bytes follow; later
        // blocks are one zero byte.
        int blocks = (text.Length + 15) / 16;
        body.WriteByte((byte)blocks); body.Write(text, 0, text.Length); body.Write(new byte[blocks * 16 - text.Length], 0, blocks * 16 - text.Length);
      }
      body.WriteTo(c.Response.OutputStream);
    }

    static void Save(string main, string reserve, bool failover) {
      new Settings { MainUrl = main, ReserveUrl = reserve, AutoFailover = failover, DecodeChannel = "Left" }.Save();
    }

    static string Closed() { return "http://127.0.0.1:" + LoopbackServer.FreePort() + "/stream.mp3"; }

    static bool Wait(Func<bool> done, int seconds) {
      for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100)) if (done()) return true;
      return false;
    }

    [Fact]
    public async Task PlaysStreamWithTitleMetersScopeAndDecodesPicture() {
      using (var server = new LoopbackServer(c => Serve(c, 0)))
      using (var receiver = new Receiver()) {
        Save(server.Root + "stream.mp3", Closed(), false);
        var status = new ConcurrentQueue<string>(); var titles = new ConcurrentQueue<string>();
        float level = 0; int scopes = 0; string outcome = null; int starts = 0;
        var picture = new byte[320 * 240 * 4];
        receiver.Status += status.Enqueue;
        receiver.SharedTitle += titles.Enqueue;
        // Keeps the largest value of the smaller of the first two arguments, so both must exceed
        // 0.01 at once for the later check.
        receiver.Levels += (a, b, c, d) => level = Math.Max(level, Math.Min(a, b));
        receiver.Scope += f => { if (f.HasSignal) Interlocked.Increment(ref scopes); };
        receiver.Picture += e => {
          if (e.Type == "start") starts++;
          // Rows events carry whole 320-pixel rows of 4 bytes each; First = 2 lands at byte 2 *
          // 320 * 4 = 2560.
          if (e.Type == "rows") Buffer.BlockCopy(e.Pixels, 0, picture, e.First * 320 * 4, e.Pixels.Length);
          if (e.Type == "end") outcome = e.Outcome;
        };
        await receiver.StartAsync("Main");
        Assert.True(Wait(() => outcome != null, 90), "no picture: " + string.Join(" | ", status));
        await receiver.StopAsync();

        Assert.Contains("LIVE · MAIN · Loopback Station", status);
        Assert.Equal("STOPPED", status.Last());
        Assert.False(receiver.Running);
        Assert.Equal(new[] { Title }, titles.Distinct());
        Assert.True(level > 0.01f && scopes > 0);
        Assert.Equal(1, starts);
        Assert.Equal("complete", outcome);
        using (var expected = new Bitmap(TestProfile.Data("robot36-expected.png"))) {
          double difference = 0;
          for (int y = 0; y < 240; y++) for (int x = 0; x < 320; x++) {
            Color want = expected.GetPixel(x, y); int o = (y * 320 + x) * 4;
            difference += Math.Abs(want.R - picture[o]) + Math.Abs(want.G - picture[o + 1]) + Math.Abs(want.B - picture[o + 2]);
          }
          // Mean absolute difference per colour channel, alpha ignored, over all 320 × 240 pixels
          // must stay below 8 on the 0 to 255 scale.
          Assert.True(difference / (320 * 240 * 3) < 8, "mean difference " + difference / (320 * 240 * 3));
        }
      }
    }

    [Fact]
    public async Task JoiningMidFrameStartsAtTheNextFrame() {
      // Serving starts 1485 bytes into the doubled file, so the stream does not begin at the
      // file's first byte; the receiver must still produce a level and reach LIVE.
      using (var server = new LoopbackServer(c => Serve(c, 1485)))
      using (var receiver = new Receiver()) {
        Save(server.Root + "stream.mp3", Closed(), false);
        var status = new ConcurrentQueue<string>();
        float level = 0;
        receiver.Status += status.Enqueue;
        receiver.Levels += (a, b, c, d) => level = Math.Max(level, Math.Max(a, b));
        await receiver.StartAsync("Main");
        Assert.True(Wait(() => level > 0.01f, 30), string.Join(" | ", status));
        await receiver.StopAsync();
        Assert.Contains("LIVE · MAIN · Loopback Station", status);
      }
    }

    [Fact]
    public async Task DeadMainFailsOverToReserveOrGoesOffAir() {
      using (var server = new LoopbackServer(c => Serve(c, 0)))
      using (var receiver = new Receiver()) {
        var status = new ConcurrentQueue<string>(); var active = new ConcurrentQueue<string>();
        receiver.Status += status.Enqueue;
        receiver.ActiveStream += active.Enqueue;

        // With failover on and the main URL dead, the receiver moves to the reserve: ActiveStream
        // reports Main then Reserve and status passes through CONNECTING · RESERVE.
        Save(Closed(), server.Root + "stream.mp3", true);
        await receiver.StartAsync("Main");
        Assert.True(Wait(() => status.Any(s => s.StartsWith("LIVE · RESERVE")), 30), string.Join(" | ", status));
        Assert.Equal(new[] { "Main", "Reserve" }, active);
        Assert.Contains("CONNECTING · RESERVE", status);

        // Restarted on the same receiver with failover off, the dead main URL leads to OFF AIR and
        // the active stream stays Main.
        Save(Closed(), server.Root + "stream.mp3", false);
        await receiver.StartAsync("Main");
        Assert.True(Wait(() => status.Any(s => s.StartsWith("OFF AIR · ")), 30), string.Join(" | ", status));
        Assert.Equal("Main", active.Last());
        await receiver.StopAsync();
        Assert.Equal("STOPPED", status.Last());
      }
    }
  }
}
