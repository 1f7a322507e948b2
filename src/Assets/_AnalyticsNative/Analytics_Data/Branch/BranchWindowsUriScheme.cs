#if UNITY_STANDALONE_WIN
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace App.BranchWindows
{
    /// <summary>
    /// Idempotently registers the melmebex:// protocol under HKEY_CURRENT_USER (no elevation).
    ///
    /// A version-stamped sentinel (HKCU ...\axioar\MelmeBexSchemeVersion = 1) lets an upgrade
    /// ship "force re-register" by bumping StampCurrent.
    /// </summary>
    internal static class BranchWindowsUriScheme
    {
        private const string ClassesPath = @"Software\Classes\melmebex";
        private const string StampName = "MelmeBexSchemeVersion";
        private const uint StampCurrent = 1;

        // Registry calls go through advapi32 P/Invoke.
        private static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(unchecked((uint)0x80000001));
        private const int KEY_READ = 0x20019;
        private const int KEY_WRITE = 0x20006;
        private const uint REG_OPTION_NON_VOLATILE = 0;
        private const uint REG_SZ = 1;
        private const uint REG_DWORD = 4;
        private const int ERROR_SUCCESS = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyExW(UIntPtr hKey, string lpSubKey, int Reserved, string lpClass, uint dwOptions, int samDesired, IntPtr lpSecurityAttributes, out UIntPtr phkResult, out uint lpdwDisposition);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyExW(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out UIntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegSetValueExW(UIntPtr hKey, string lpValueName, int Reserved, uint dwType, string lpData, int cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegSetValueExDWord(UIntPtr hKey, string lpValueName, int Reserved, uint dwType, ref uint lpData, int cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueExDWord(UIntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, out uint lpData, ref int lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueExString(UIntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, StringBuilder lpData, ref int lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(UIntPtr hKey);

        public static void EnsureRegistered()
        {
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath)) return;

                string command = "\"" + exePath + "\" \"%1\"";

                if (IsAlreadyCurrent(command)) return;

                WriteStringValue(ClassesPath, null, "URL:MelmeBex Protocol");
                WriteStringValue(ClassesPath, "URL Protocol", string.Empty);
                WriteDwordValue(ClassesPath, StampName, StampCurrent);
                WriteStringValue(ClassesPath + @"\DefaultIcon", null, "\"" + exePath + "\",0");
                WriteStringValue(ClassesPath + @"\shell\open\command", null, command);

                UnityEngine.Debug.Log("[BRANCH] Registered melmebex:// protocol handler for current user.");
            }
            catch (Exception exc)
            {
                UnityEngine.Debug.LogWarning($"[BRANCH] URI scheme self-registration failed: {exc.Message}");
            }
        }

        private static bool IsAlreadyCurrent(string expectedCommand)
        {
            if (!TryReadDword(ClassesPath, StampName, out var stamp)) return false;
            if (stamp != StampCurrent) return false;

            if (!TryReadString(ClassesPath + @"\shell\open\command", null, out var actualCommand)) return false;
            return actualCommand == expectedCommand;
        }

        private static void WriteStringValue(string subKey, string valueName, string data)
        {
            int rc = RegCreateKeyExW(HKEY_CURRENT_USER, subKey, 0, null, REG_OPTION_NON_VOLATILE, KEY_WRITE, IntPtr.Zero, out UIntPtr hKey, out _);
            if (rc != ERROR_SUCCESS) throw new InvalidOperationException("RegCreateKeyExW failed: " + rc);
            try
            {
                string safe = data ?? string.Empty;
                int byteCount = (safe.Length + 1) * 2;
                rc = RegSetValueExW(hKey, valueName, 0, REG_SZ, safe, byteCount);
                if (rc != ERROR_SUCCESS) throw new InvalidOperationException("RegSetValueExW failed: " + rc);
            }
            finally { RegCloseKey(hKey); }
        }

        private static void WriteDwordValue(string subKey, string valueName, uint data)
        {
            int rc = RegCreateKeyExW(HKEY_CURRENT_USER, subKey, 0, null, REG_OPTION_NON_VOLATILE, KEY_WRITE, IntPtr.Zero, out UIntPtr hKey, out _);
            if (rc != ERROR_SUCCESS) throw new InvalidOperationException("RegCreateKeyExW failed: " + rc);
            try
            {
                rc = RegSetValueExDWord(hKey, valueName, 0, REG_DWORD, ref data, 4);
                if (rc != ERROR_SUCCESS) throw new InvalidOperationException("RegSetValueExDWord failed: " + rc);
            }
            finally { RegCloseKey(hKey); }
        }

        private static bool TryReadDword(string subKey, string valueName, out uint value)
        {
            value = 0;
            int rc = RegOpenKeyExW(HKEY_CURRENT_USER, subKey, 0, KEY_READ, out UIntPtr hKey);
            if (rc != ERROR_SUCCESS) return false;
            try
            {
                int size = sizeof(int);
                rc = RegQueryValueExDWord(hKey, valueName, IntPtr.Zero, out uint type,
                                          out value, ref size);
                return rc == ERROR_SUCCESS && type == REG_DWORD;
            }
            finally { RegCloseKey(hKey); }
        }

        private static bool TryReadString(string subKey, string valueName, out string value)
        {
            value = null;
            int rc = RegOpenKeyExW(HKEY_CURRENT_USER, subKey, 0, KEY_READ, out UIntPtr hKey);
            if (rc != ERROR_SUCCESS) return false;
            try
            {
                var sb = new StringBuilder(1024);
                int size = 2048;
                rc = RegQueryValueExString(hKey, valueName, IntPtr.Zero, out uint type, sb, ref size);
                if (rc != ERROR_SUCCESS) return false;
                value = sb.ToString();
                return true;
            }
            finally { RegCloseKey(hKey); }
        }
    }
}
#endif
