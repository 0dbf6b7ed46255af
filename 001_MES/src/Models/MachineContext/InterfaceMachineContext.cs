namespace MES.Models
{
    using MES.Models.ObcApi.Read;
    using MES.Models.ObcApi.Write;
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
