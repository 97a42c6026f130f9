/*
 * Checks the feed handling: MetadataRouter routes shared titles to Message or Song events by Mode
 * and drops repeats, FeedText.CurrentSong pulls the current title out of server status text, and
 * FeedPoller fetches both feeds from a LoopbackServer and raises router events through its
 * dispatch callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using GartaNia;
using Xunit;

namespace Tests {
  public class FeedTests {
    public FeedTests() { TestProfile.Use(); }

    [Fact]
    public void RouterSendsTitlesByModeAndShowsEachTextOnce() {
      var router = new MetadataRouter();
      var shown = new List<string>();
      router.Message += m => shown.Add("message:" + m);
      router.Song += s => shown.Add("song:" + s);

      router.Mode = "Songs"; router.SharedTitle("Artist - One");
      // In Messages mode the shared title goes to Message, and the accepted text arrives trimmed
      // as Hello.
      router.Mode = "Messages"; router.SharedTitle("Title"); router.AcceptMessage(" Hello \n");
      // Repeating the title and the same text shows nothing, and a whitespace-only text is
      // dropped.
      router.SharedTitle("Title"); router.AcceptMessage("Hello"); router.AcceptMessage("  ");
      // In Ignore mode the shared title reaches neither event.
      router.Mode = "Ignore"; router.SharedTitle("Nowhere");
      // Artist - One already went out as a song, so only Artist - Two comes through.
      router.AcceptSong("Artist - One"); router.AcceptSong("Artist - Two");
      // Reset forgets what was shown, so Hello is delivered again.
      router.Reset(); router.AcceptMessage("Hello");

      Assert.Equal(new[] { "song:Artist - One", "message:Title", "message:Hello", "song:Artist - Two", "message:Hello" }, shown);
    }

    [Fact]
    public void CurrentSongReadsShoutcastIcecastAndPlainText() {
      Assert.Equal("Band - Tune", FeedText.CurrentSong("{\"currentlisteners\":3,\"songtitle\":\"Band - Tune\"}", "/stream"));
      Assert.Equal("Only Title", FeedText.CurrentSong(
        "{\"icestats\":{\"source\":{\"listenurl\":\"http://h:8000/stream.mp3\",\"title\":\"Only Title\"}}}", "/other.mp3"));
      string several = "{\"icestats\":{\"source\":[" +
        "{\"listenurl\":\"http://h:8000/a.mp3\",\"artist\":\"A\",\"title\":\"First\"}," +
        "{\"listenurl\":\"http://h:8000/stream.mp3\",\"artist\":\"GartaNia\",\"title\":\"Test Card\"}]}}";
      // With a source array, the one whose listenurl path equals the mount is used, giving artist
      // - title; with no match the first source is used.
      Assert.Equal("GartaNia - Test Card", FeedText.CurrentSong(several, "/stream.mp3"));
      Assert.Equal("A - First", FeedText.CurrentSong(several, "/missing.mp3"));
      Assert.Equal("Now playing: Tune", FeedText.CurrentSong("\r\n  \nNow playing: Tune\nnext line", ""));
      Assert.True(string.IsNullOrEmpty(FeedText.CurrentSong("{\"icestats\":{}}", "/stream.mp3")));
    }

    [Fact]
    public void PollerDeliversMessageAndSongThroughDispatch() {
      using (var server = new LoopbackServer(c => {
        byte[] body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/messages.txt" ? "Welcome aboard\n" : "Band - Tune\n");
        c.Response.OutputStream.Write(body, 0, body.Length);
      }))
      using (var poller = new FeedPoller()) {
        var settings = new Settings { MessageFeed = server.Root + "messages.txt", SongFeed = server.Root + "song.txt" };
        var router = new MetadataRouter();
        string message = null, song = null; int dispatched = 0;
        var done = new ManualResetEventSlim();
        router.Message += m => message = m;
        router.Song += s => { song = s; done.Set(); };
        // The dispatcher counts each call and runs the action inline, so dispatched above zero
        // shows the router events were raised through it.
        poller.Start(settings, router, a => { Interlocked.Increment(ref dispatched); a(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("Welcome aboard", message);
        Assert.Equal("Band - Tune", song);
        Assert.True(dispatched > 0);
      }
    }
  }
}
