namespace App
{
    // The screen broadcast (ReplayKit) is iOS only; elsewhere the screen is never captured by a broadcast.
    public static class IOSBroadcastBridge
    {
        public static bool CheckIfScreenIsCaptured()
        {
            return false;
        }

        public static void StartScreenShare(string extensionBundleId)
        {
            NativeiOSCode.ShowBroadcastPicker(extensionBundleId);
        }
    }
}
