/*
 * Adds instance-switch entries to a window's native system menu and routes clicks on them to App.
 * When the window's handle exists (SourceInitialized), four "Ctrl+N" items are inserted at the
 * top, with the current instance greyed and marked. A separator follows them, and a separator plus
 * a greyed version line go at the bottom. A WM_SYSCOMMAND hook maps the chosen item's ID back to
 * an instance number. The primary and secondary variants differ only in which instance counts as
 * current and how instance 1 is handled.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Alsanex
{
    internal static class SystemMenuHelper
    {
        /// <summary>
        /// IDs are 16 apart with a zero low nibble because WM_SYSCOMMAND handling masks off the low
        /// four bits of wParam.
        /// </summary>
        private const int MENU_INSTANCE_1 = 0x1000;
        private const int MENU_INSTANCE_2 = 0x1010;
        private const int MENU_INSTANCE_3 = 0x1020;
        private const int MENU_INSTANCE_4 = 0x1030;

        private const uint MF_BYPOSITION = 0x0400;
        private const uint MF_SEPARATOR = 0x0800;
        private const uint MF_STRING = 0x0000;
        private const uint MF_GRAYED = 0x00000001;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu, uint uPosition, uint uFlags, uint uIDNewItem, string lpNewItem);
        [DllImport("user32.dll")]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);

        /// <summary>
        /// Index i corresponds to instance i+1.
        /// </summary>
        private static readonly int[] MenuIds = { MENU_INSTANCE_1, MENU_INSTANCE_2, MENU_INSTANCE_3, MENU_INSTANCE_4 };

        private static string GetAppVersion()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v?";
        }

        public static void SetupForPrimaryWindow(Window window)
        {
            window.SourceInitialized += (s, e) =>
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                var systemMenu = GetSystemMenu(hwnd, false);

                for (int i = 0; i < 4; i++)
                {
                    int instance = i + 1;
                    uint flags = MF_BYPOSITION | (instance == 1 ? MF_GRAYED : 0);
                    string label = $"Ctrl+{instance}\tAlsanex.ai {instance}{(instance == 1 ? "  ●" : "")}";
                    // Inserting by position 0–3 places the entries above the standard
                    // Restore/Move/Close items.
                    InsertMenu(systemMenu, (uint)i, flags, (uint)MenuIds[i], label);
                }

                // Position 4 falls right after the four new entries; the version item uses ID 0
                // and is greyed, so it cannot be chosen.
                InsertMenu(systemMenu, 4, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty);
                AppendMenu(systemMenu, MF_SEPARATOR, 0, string.Empty);
                AppendMenu(systemMenu, MF_GRAYED, 0, GetAppVersion());

                var source = HwndSource.FromHwnd(hwnd);
                source?.AddHook((hwnd, msg, wParam, lParam, ref handled) =>
                {
                    const int WM_SYSCOMMAND = 0x0112;
                    if (msg == WM_SYSCOMMAND)
                    {
                        // Masking strips the low four bits, for example 0x1013 becomes 0x1010,
                        // which maps to instance 2.
                        int id = wParam.ToInt32() & 0xFFF0;
                        
                        // This starts at 1 because instance 1 is this window itself; its item is
                        // greyed and skipped here.
                        for (int i = 1; i < 4; i++)
                        {
                            if (id == MenuIds[i])
                            {
                                App.OpenOrFocusSecondaryWindow(i + 1);
                                handled = true;
                                break;
                            }
                        }
                    }
                    // Unmatched commands stay unhandled and fall through to default processing.
                    return IntPtr.Zero;
                });
            };
        }

        public static void SetupForSecondaryWindow(Window window, int instanceNumber)
        {
            window.SourceInitialized += (s, e) =>
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                var systemMenu = GetSystemMenu(hwnd, false);

                for (int i = 0; i < 4; i++)
                {
                    int instance = i + 1;
                    uint flags = MF_BYPOSITION | (instance == instanceNumber ? MF_GRAYED : 0);
                    string label = $"Ctrl+{instance}\tAlsanex.ai {instance}{(instance == instanceNumber ? "  ●" : "")}";
                    InsertMenu(systemMenu, (uint)i, flags, (uint)MenuIds[i], label);
                }

                InsertMenu(systemMenu, 4, MF_BYPOSITION | MF_SEPARATOR, 0, string.Empty);
                AppendMenu(systemMenu, MF_SEPARATOR, 0, string.Empty);
                AppendMenu(systemMenu, MF_GRAYED, 0, GetAppVersion());

                var source = HwndSource.FromHwnd(hwnd);
                source?.AddHook((sender, msg, wParam, lParam, ref handled) =>
                {
                    const int WM_SYSCOMMAND = 0x0112;
                    if (msg == WM_SYSCOMMAND)
                    {
                        int id = wParam.ToInt32() & 0xFFF0;
                        // All four IDs are checked, and the window's own instance is skipped;
                        // instance 1 means focusing the primary window rather than opening one.
                        for (int i = 0; i < 4; i++)
                        {
                            int targetInstance = i + 1;
                            if (id == MenuIds[i] && targetInstance != instanceNumber)
                            {
                                if (targetInstance == 1)
                                    App.FocusPrimaryWindow();
                                else
                                    App.OpenOrFocusSecondaryWindow(targetInstance);

                                handled = true;
                                break;
                            }
                        }
                    }
                    return IntPtr.Zero;
                });
            };
        }
    }
}
