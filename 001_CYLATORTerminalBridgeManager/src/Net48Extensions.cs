#if NETFRAMEWORK
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CYLATOR.TerminalBridge.Manager;

/// <summary>
/// Members that MainForm uses and that .NET Framework 4.8 lacks, so the form compiles unchanged.
/// </summary>
internal static class Net48Extensions
{
    private static readonly ConditionalWeakTable<TextBox, string> placeholders = new ConditionalWeakTable<TextBox, string>();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>
        /// On Windows the text becomes the edit control's cue banner (EM_SETCUEBANNER) once the
        /// handle exists. Mono's TextBox draws no cue banner, so there the text is only kept.
        /// </summary>
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                placeholders.Remove(box);
                placeholders.Add(box, value ?? "");
                if (!OperatingSystem.IsWindows()) return;
                if (box.IsHandleCreated) SendMessage(box.Handle, 0x1501, IntPtr.Zero, value ?? "");
                else box.HandleCreated += (s, e) => SendMessage(box.Handle, 0x1501, IntPtr.Zero, box.PlaceholderText);
            }
        }
    }

    extension(Math)
    {
        public static int Clamp(int value, int min, int max)
        {
            if (min > max) throw new ArgumentException($"'{min}' cannot be greater than {max}.");
            return value < min ? min : value > max ? max : value;
        }
    }

    extension(OperatingSystem)
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }
}
#endif
