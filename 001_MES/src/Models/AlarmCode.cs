namespace MES.Models
{
    /// <summary>The iAlarmCode answered to the PLC (a short); 0 is no error, 1 a serious one.</summary>
    public enum AlarmCode : short
    {
        Success = 0,
        UnknownError = 1,
        DuplicateDMC = 2,
    }
}
