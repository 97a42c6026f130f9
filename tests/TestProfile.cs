using System;
using System.IO;

namespace Tests {
  /// <summary>Points the user profile (ApplicationData, Pictures) at a temporary folder, so tests
  /// never touch a real profile.</summary>
  public static class TestProfile {
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "gartania-tests-" + Guid.NewGuid().ToString("N"));

    static TestProfile() {
      Directory.CreateDirectory(Root);
      Environment.SetEnvironmentVariable("HOME", Root);
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
    }

    public static void Use() { }

    public static string NewFolder() {
      string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return path;
    }

    public static string Data(string name) {
      return Path.Combine(Path.GetDirectoryName(typeof(TestProfile).Assembly.Location), "data", name);
    }
  }
}
