/*
 * Names the states a collection can report, as unsigned integer codes.
 */
namespace sccmutilities
{
    // corresponds to http://msdn2.microsoft.com/en-us/library/cc146157.aspx
    public enum CollectionStatus : uint
    {
        None = 0,
        Ready = 1,
        Refreshing = 2,
        AwaitingRefresh = 5
    }
}
