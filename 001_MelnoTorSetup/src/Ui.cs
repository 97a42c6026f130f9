/*
 * Holds the dark theme's colours, the DPI factor that every layout number is multiplied by, and
 * helpers that build styled buttons and load PNG images embedded in the assembly. WizardForm sets
 * Scale once before it lays anything out. Px and MakeButton read Scale at call time, so anything
 * sized before it is set keeps scale-1 dimensions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MelnoTor.Setup {
    /// <summary>
    /// Shared dark-theme palette, scaling and the embedded logo loader.
    /// </summary>
    internal static class Ui {
        public static readonly Color Charcoal = Color.FromArgb(0x0A, 0x0B, 0x0D);
        public static readonly Color Graphite = Color.FromArgb(0x1B, 0x1F, 0x26);
        public static readonly Color Steel = Color.FromArgb(0xC0, 0xC6, 0xCF);
        public static readonly Color SteelDim = Color.FromArgb(0x8A, 0x92, 0x9E);
        public static readonly Color PaleBlue = Color.FromArgb(0x7C, 0xC6, 0xFF);
        public static readonly Color Field = Color.FromArgb(0x0F, 0x12, 0x17);
        public static readonly Color Red = Color.FromArgb(0xFF, 0x6A, 0x6A);
        public static readonly Color Green = Color.FromArgb(0x4C, 0xD9, 0x64);

        /// <summary>Monitor scaling factor, set at startup.</summary>
        public static float Scale = 1f;
        /// <summary>
        /// Rounds to the nearest pixel. At Scale 1.25, Px(30) gives 37.5, which rounds to 38.
        /// </summary>
        public static int Px(float v) { return (int)Math.Round(v * Scale); }

        public static Image LoadPng(string manifestName) {
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(manifestName)) {
                    // Returns null when no resource has exactly this manifest name. A decoding
                    // error is also caught and turned into null.
                    if (s == null) return null;
                    using (MemoryStream ms = new MemoryStream()) {
                        // The resource is copied into memory and the decoded image is cloned into
                        // a new Bitmap, because GDI+ needs an image's source stream to stay open
                        // for the image's lifetime. The clone outlives both disposed streams.
                        s.CopyTo(ms);
                        ms.Position = 0;
                        using (Image img = Image.FromStream(ms))
                            return new Bitmap(img);
                    }
                }
            } catch { return null; }
        }

        public static Button MakeButton(string text, bool primary) {
            // Primary buttons get a blue fill with dark text, the others a grey fill with steel
            // text. The size is 96 by 30 scaled, and callers may override it afterwards.
            return new Button {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = primary ? Color.FromArgb(0xB8, 0xE2, 0xFF) : Color.FromArgb(0x5A, 0x63, 0x70) },
                BackColor = primary ? Color.FromArgb(0x3E, 0x96, 0xE8) : Color.FromArgb(0x2C, 0x32, 0x3B),
                ForeColor = primary ? Color.FromArgb(7, 20, 36) : Steel,
                UseVisualStyleBackColor = false,
                Size = new Size(Px(96), Px(30)),
            };
        }
    }
}
