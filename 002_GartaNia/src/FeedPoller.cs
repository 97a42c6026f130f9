/*
 * Runs a background loop that polls an optional message feed and song-title sources, handing
 * results to a MetadataRouter through the caller-supplied dispatch. Each Start disposes the
 * previous loop first. Together, epoch and the cancellation token let a callback queued by an old
 * loop detect that it is stale and do nothing. Failures stretch the next wait from 5 to 30 seconds
 * and are raised through Status on the polling thread, not through dispatch.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GartaNia {
  /// <summary>Polls optional song/message feeds. Song titles are useful on Icecast/SHOUTcast
  /// hosts; small-message feeds remain deliberately slow and bounded so the desktop player
  /// behaves like a lightweight native window.</summary>
  public sealed partial class FeedPoller : IDisposable {
    CancellationTokenSource cancel;
    int epoch;

    public event Action<string> Status;

    /// <summary>Common status endpoints for the two streaming servers in use today.</summary>
    public static string[] SongAddresses(string listeningUrl) {
      Uri source;
      if (!Uri.TryCreate(listeningUrl, UriKind.Absolute, out source)) return new string[0];
      string root = source.GetLeftPart(UriPartial.Authority);
      var mount = Regex.Match(source.Query, @"(?:[?&])sid=([0-9]+)(?:&|$)");
      string sid = mount.Success ? mount.Groups[1].Value : string.Empty;
      int number; if (!int.TryParse(sid, out number) || number < 1) number = 1;
      return new string[] {
        root + "/stats?sid=" + number + "&json=1", root + "/status-json.xsl" };
    }

    public void Start(Settings s, MetadataRouter router, Action<Action> dispatch,
        string listeningUrl = null) {
      // The loop works on a copy, so later edits to s do not reach it. Dispose has just bumped
      // epoch, and generation records the new value.
      Dispose(); var snapshot = s.Copy(); cancel = new CancellationTokenSource();
      var ct = cancel.Token; int generation = epoch;
      // An explicit SongFeed wins. Otherwise status endpoints are probed only in Songs mode, and
      // other modes do no song lookup.
      string[] candidates = string.IsNullOrWhiteSpace(snapshot.SongFeed)
        ? snapshot.SharedTitleMode == "Songs" ? SongAddresses(listeningUrl ?? snapshot.MainUrl)
            : new string[0]
        : new[] { snapshot.SongFeed };
      string mount = string.Empty;
      Uri mountUri;
      // The listening URL's path goes to CurrentSong with each response; it stays empty if the URL
      // does not parse.
      if (Uri.TryCreate(listeningUrl ?? snapshot.MainUrl, UriKind.Absolute, out mountUri))
        mount = mountUri.AbsolutePath;
      Task.Run(async delegate {
        while (!ct.IsCancellationRequested) {
          var next = TimeSpan.FromSeconds(5);
          try {
            string messageText = null, songText = null;
            if (snapshot.EnableMessages && !string.IsNullOrWhiteSpace(snapshot.MessageFeed))
              messageText = await Get(snapshot.MessageFeed, ct).ConfigureAwait(false);
            // Addresses are tried in order. A failing one is logged and skipped, and the first
            // non-empty title ends the search.
            if (candidates.Length > 0) foreach (string address in candidates) {
              if (ct.IsCancellationRequested) break;
              string text;
              try { text = await Get(address, ct).ConfigureAwait(false); }
              catch (Exception e) { Log.Write("Song feed " + address + ": " + e.Message); continue; }
              string song = FeedText.CurrentSong(text, mount);
              if (!string.IsNullOrEmpty(song)) { songText = song; break; }
            }
            // The router is touched only inside dispatch. The callback rechecks generation and
            // cancellation because it may run after Dispose or a restart.
            if (!ct.IsCancellationRequested) dispatch(delegate {
              if (generation != epoch || ct.IsCancellationRequested) return;
              if (messageText != null) router.AcceptMessage(messageText);
              if (songText != null) router.AcceptSong(songText);
            });
          } catch (Exception e) {
            Log.Write("Feed: " + e.Message);
            if (!ct.IsCancellationRequested) {
              var message = "Feed - " + Safe(e.Message, 150); next = TimeSpan.FromSeconds(30);
              if (Status != null) Status(message);
            }
          }
          // Cancellation during the wait ends the loop.
          try { await Task.Delay(next, ct).ConfigureAwait(false); } catch (TaskCanceledException) { break; }
        } });
    }
    /// <summary>
    /// Bumping epoch first invalidates callbacks that the old loop has already queued. With no loop
    /// running, this only increments epoch.
    /// </summary>
    public void Dispose() { epoch++; if (cancel != null) { cancel.Cancel(); cancel.Dispose(); cancel = null; } }
  }
}
