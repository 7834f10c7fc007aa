/*
 * Lists the four outcomes a buffer operation reports to its caller.
 */
namespace System.Buffers
{
    public enum OperationStatus
    {
        Done,

        DestinationTooSmall,

        NeedMoreData,

        InvalidData,
    }
}
