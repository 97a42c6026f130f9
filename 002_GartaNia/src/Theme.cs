/*
 * Holds the shared dark palette and factory methods that give forms, labels and buttons the same
 * Segoe UI font and colours. It also holds a 0..100 volume track bar drawn on the same background.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GartaNia {
  /// <summary>Dark console palette and themed controls shared by every window of the player.</summary>
  public static class Theme {
    public static readonly Color Background = Color.FromArgb(10, 14, 18);
    public static readonly Color Panel = Color.FromArgb(18, 25, 31);
    public static readonly Color Text = Color.FromArgb(220, 228, 235);
    public static readonly Color Dim = Color.FromArgb(122, 138, 150);
    public static readonly Color Gold = Color.FromArgb(242, 190, 74);
    public static readonly Color Signal = Color.FromArgb(111, 224, 171);

    public static void Apply(Form form) {
      form.BackColor = Background; form.ForeColor = Text;
      form.Font = new Font("Segoe UI", 9f);
    }

    /// <summary>An empty colour (the default) means Text.</summary>
    public static Label Label(string text, float size, Color color = default(Color)) {
      // A default(Color) argument is empty and maps to Text. AutoSize is off, so each caller has
      // to size or dock the label itself.
      return new Label { Text = text, AutoSize = false, BackColor = Color.Transparent,
        ForeColor = color.IsEmpty ? Text : color, Font = new Font("Segoe UI", size) };
    }

    public static Button Button(string text, EventHandler click = null) {
      var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Panel, ForeColor = Text,
        UseVisualStyleBackColor = false, Height = 32, Width = 96, Margin = new Padding(3, 3, 6, 3) };
      // UseVisualStyleBackColor is off so the Panel colour shows, and a Flat button draws its
      // border from FlatAppearance.BorderColor.
      button.FlatAppearance.BorderColor = Color.FromArgb(76, 103, 124);
      if (click != null) button.Click += click;
      return button;
    }
  }

  /// <summary>Volume fader, 0..100; MainForm reads Value on Scroll.</summary>
  public sealed class VolumeFader : TrackBar {
    public VolumeFader() {
      // The arrow keys move the fader by 2, while Page keys and clicks on the track move it by 10.
      Minimum = 0; Maximum = 100; TickStyle = TickStyle.None; SmallChange = 2; LargeChange = 10;
      BackColor = Theme.Background; AccessibleName = "Volume";
    }
  }
}
