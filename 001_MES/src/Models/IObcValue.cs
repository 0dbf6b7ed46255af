/*
 * Declares a timestamp and a quality flag for a read value.
 */
namespace MES.Models
{
    using System;

    public interface IObcValue
    {
        DateTime Timestamp { get; }
        bool Quality { get; }
    }
}
