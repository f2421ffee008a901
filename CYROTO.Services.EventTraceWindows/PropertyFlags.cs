/*
 * Int-backed single-bit values without [Flags], so combinations such as 3 print as bare numbers.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public enum PropertyFlags
    {
        PropertyStruct = 1,
        PropertyParamLength = 2,
        PropertyParamCount = 4,
        PropertyWBEMXmlFragment = 8,
        PropertyParamFixedLength = 16
    }
}
