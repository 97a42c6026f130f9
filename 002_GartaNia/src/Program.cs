using System;
using System.IO;
using System.Windows.Forms;

namespace GartaNia {
  /// <summary>
  /// Entry point of the player. With /preview &lt;file.png&gt; [/incoming] the main window writes its
  /// layout snapshots beside that file once it is shown, then closes.
  /// </summary>
  internal static class Program {
    [STAThread]
    static void Main(string[] args) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      var form = new MainForm();
      int preview = Array.FindIndex(args, a => String.Equals(a, "/preview", StringComparison.OrdinalIgnoreCase));
      if (preview >= 0 && preview + 1 < args.Length) {
        string path = Path.GetFullPath(args[preview + 1]);
        bool incoming = Array.Exists(args, a => String.Equals(a, "/incoming", StringComparison.OrdinalIgnoreCase));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        form.Shown += delegate { form.Preview(path, incoming); form.Close(); };
      }
      Application.Run(form);
    }
  }
}
