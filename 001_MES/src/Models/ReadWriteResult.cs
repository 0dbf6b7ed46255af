/*
 * Lists the outcomes of value writes and reads; NoError and Success are zero, so each is the
 * default of its enum.
 */
namespace MES.Models
{
    using OpcUA.Common;

    public enum WriteResult
    {
        NoError,
        ServiceNotReachable,
        ValueCouldNotBeSetWithinDeadband,
        MismatchdTagsAndValues
    }

    public enum ReadResult
    {
        Success,
        BadQuality,
        Timeout
    }
}
