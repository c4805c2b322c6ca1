namespace PTM2.Utils
{
    public static class DebugUtilities
    {
        /// <summary>
        /// Writes to the debug output; Release builds leave the call out.
        /// </summary>
        public static void DebugLog(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }
    }
}
