/*
 * Exposes the device thermal state as a ThermalState value. Start begins monitoring and raises
 * OnStateChanged with the current state. OnNativeThermalChanged turns a UTF-8 state name into a
 * ThermalState and raises the same event.
 */
using System;
using System.Runtime.InteropServices;

public static class IOSThermal {
    /// <summary>
    /// Cdecl lets native code call this delegate as a plain C function pointer that receives a
    /// UTF-8 string pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ThermalStateChangedCallback(IntPtr stateUtf8);
    private static ThermalStateChangedCallback _cachedCb;

    static void RegisterThermalCallback(ThermalStateChangedCallback cb) { }   // stub
    static void StartThermalMonitoring() { }
    static void StopThermalMonitoring() { }
    static int GetCurrentThermalState() => -1;
    public static event Action<ThermalState> OnStateChanged;
    public static ThermalState Current => (ThermalState)GetCurrentThermalState();

    public static void Start() {
        StartThermalMonitoring();
        var s = Current;
        // Unknown is skipped only here at start; each later native change is raised even when it
        // parses to Unknown.
        if (s != ThermalState.Unknown) OnStateChanged?.Invoke(s);
    }

    public static void Stop() => StopThermalMonitoring();

    static void OnNativeThermalChanged(IntPtr stateUtf8) {
        string lower = Utf8ToString(stateUtf8);
        OnStateChanged?.Invoke(Parse(lower));
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Fair", " fair" or the empty string from a null
    /// pointer all become Unknown.
    /// </summary>
    static ThermalState Parse(string s) {
        switch (s) {
            case "nominal":  return ThermalState.Nominal;
            case "fair":     return ThermalState.Fair;
            case "serious":  return ThermalState.Serious;
            case "critical": return ThermalState.Critical;
            default:         return ThermalState.Unknown;
        }
    }

    static string Utf8ToString(IntPtr p) =>
        p == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUTF8(p) ?? string.Empty;
}
