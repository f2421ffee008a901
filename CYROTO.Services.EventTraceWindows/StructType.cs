/*
 * The other 8-byte view of AnonymousUnion1; its padding shares bytes 4 to 7 with
 * NonStructType.MapNameOffset, so it is not necessarily zero.
 */
namespace CYROTO.Services.EventTraceWindows
{
    public struct StructType
    {
        public short StructStartIndex;
        public short NumOfStructMembers;
        public int padding;

        public override string ToString()
        {
            return string.Format("[StructType: StructStartIndex={0}. NumOfStructMembers={1}. padding={2}]", this.StructStartIndex, this.NumOfStructMembers, this.padding);
        }
    }
}
