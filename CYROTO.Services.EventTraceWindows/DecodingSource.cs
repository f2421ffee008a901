/*
 * Source kinds with implicit values 0, 1 and 2; reordering the members changes those numbers.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public enum DecodingSource
    {
        DecodingSourceXMLFile,
        DecodingSourceWbem,
        DecodingSourceWPP
    }
}
