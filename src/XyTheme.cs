/*
 * Palette of the program's own windows (input box, drawing overlay, page notice, colour editor,
 * shortcut help, licence dialog). The zones have their own Theme; this one only colours the
 * small windows. The chosen palette is kept per user in HKCU\Software\StarDeskZone, value
 * XyTheme, so it survives restarts without touching the JSON settings.
 */
using System;
using System.Drawing;
using Microsoft.Win32;

namespace DeskZone
{
    public static class XyTheme
    {
        public sealed class Palette
        {
            public string Name;
            /// <summary>Back: window background; Panel: boxes and buttons on it; Fore: text;
            /// Dim: secondary text; Accent: highlights and frames; Border: thin lines.</summary>
            public Color Back, Panel, Fore, Dim, Accent, Border;
        }

        private const string Key = "Software\\StarDeskZone";
        private const string Value = "XyTheme";

        public static readonly Palette[] All =
        {
            new Palette { Name = "深色", Back = Color.FromArgb(32, 34, 38), Panel = Color.FromArgb(48, 51, 57),
                Fore = Color.FromArgb(232, 232, 232), Dim = Color.FromArgb(150, 154, 160),
                Accent = Color.FromArgb(96, 165, 250), Border = Color.FromArgb(70, 74, 82) },
            new Palette { Name = "淺色", Back = Color.FromArgb(246, 246, 248), Panel = Color.White,
                Fore = Color.FromArgb(30, 30, 34), Dim = Color.FromArgb(110, 112, 118),
                Accent = Color.FromArgb(37, 99, 235), Border = Color.FromArgb(204, 206, 212) },
            new Palette { Name = "米白", Back = Color.FromArgb(244, 238, 224), Panel = Color.FromArgb(252, 249, 240),
                Fore = Color.FromArgb(60, 44, 30), Dim = Color.FromArgb(130, 112, 92),
                Accent = Color.FromArgb(176, 96, 40), Border = Color.FromArgb(214, 200, 176) },
        };

        public static int Index;

        public static Palette P { get { return All[Index]; } }

        public static void Load()
        {
            Index = 0;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
                {
                    object v = k == null ? null : k.GetValue(Value);
                    if (v is int && (int)v >= 0 && (int)v < All.Length) Index = (int)v;
                }
            }
            catch { }
        }

        public static void Save(int i)
        {
            if (i < 0 || i >= All.Length) return;
            Index = i;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
                    k.SetValue(Value, i, RegistryValueKind.DWord);
            }
            catch (Exception ex) { Program.LogError(ex); }
        }
    }
}
