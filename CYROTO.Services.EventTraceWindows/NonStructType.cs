/*
 * One 8-byte view of AnonymousUnion1: two shorts at offsets 0 and 2, then MapNameOffset at offset
 * 4.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public struct NonStructType
    {
        public short InType;
        public short OutType;
        public int MapNameOffset;

        public override string ToString()
        {
            return string.Format("[NonStructType: InType={0}. OutType={1}. MapNameOffset={2}]", this.InType, this.OutType, this.MapNameOffset);
        }
    }
}
