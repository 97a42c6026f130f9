using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GartaNia {
  public sealed partial class FeedPoller {
    const int MaxBody = 65536;

    /// <summary>HTTP GET with a 10 s timeout; the body is read up to MaxBody bytes. An HTTP error
    /// status throws.</summary>
    static async Task<string> Get(string url, CancellationToken ct) {
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.UserAgent = "GartaNia Desktop Player";
      using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using (timeout.Token.Register(request.Abort))
        using (var response = await request.GetResponseAsync().ConfigureAwait(false))
        using (var body = response.GetResponseStream()) {
          var buffer = new byte[MaxBody]; int total = 0, n;
          while (total < buffer.Length &&
                 (n = await body.ReadAsync(buffer, total, buffer.Length - total, timeout.Token).ConfigureAwait(false)) > 0)
            total += n;
          return Encoding.UTF8.GetString(buffer, 0, total);
        }
      }
    }

    /// <summary>Control characters and line breaks become spaces, then the text is cut to max characters.</summary>
    static string Safe(string text, int max) {
      var sb = new StringBuilder(text ?? string.Empty);
      for (int i = 0; i < sb.Length; i++) if (char.IsControl(sb[i])) sb[i] = ' ';
      return sb.Length > max ? sb.ToString(0, max) : sb.ToString();
    }
  }
}
