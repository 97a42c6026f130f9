/*
 * Runs an HttpListener on a free loopback port, accepting requests on one background thread and
 * handing each to the handler on a thread of its own, which closes the response afterwards.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests {
  /// <summary>An HTTP server on 127.0.0.1 for the tests; each request runs the handler on its own thread.</summary>
  public sealed class LoopbackServer : IDisposable {
    readonly HttpListener listener = new HttpListener();
    public readonly string Root;

    public LoopbackServer(Action<HttpListenerContext> handler) {
      Root = "http://127.0.0.1:" + FreePort() + "/";
      listener.Prefixes.Add(Root);
      listener.Start();
      new Thread(() => {
        while (listener.IsListening) {
          HttpListenerContext context;
          // GetContext throws once Dispose closes the listener, which ends the accept loop.
          try { context = listener.GetContext(); } catch (Exception) { return; }
          new Thread(() => {
            try { handler(context); context.Response.Close(); } catch (Exception) { }
          }) { IsBackground = true }.Start();
        }
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Binding port 0 lets the system pick a free port; the probe is stopped so HttpListener can
    /// take it.
    /// </summary>
    public static int FreePort() {
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      return port;
    }

    public void Dispose() { listener.Close(); }
  }
}
