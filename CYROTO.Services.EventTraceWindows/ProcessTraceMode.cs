namespace CYROTO.Services.EventTraceWindows
{
    /// <summary>
    /// Bit flags for EventTraceLogFile.LogFileMode when a session is consumed in real time.
    /// </summary>
    public enum ProcessTraceMode : uint
    {
        RealTime = 0x00000100u,
        EventRecord = 0x10000000u
    }
}
