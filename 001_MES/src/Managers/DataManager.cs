using MES.Models;

namespace MES.Managers;

public static class DataManager
{
    /// <summary>Takes a change into the job's value when it holds a T.</summary>
    public static bool TryCastGet<T>(ObcValueChange obcValueChange, ref ObcValue<T> value)
    {
        if (obcValueChange.Value is not T typedValue) return false;
        value = new ObcValue<T> { Value = typedValue, Timestamp = obcValueChange.TimeStamp, Quality = obcValueChange.Quality };
        return true;
    }
}
