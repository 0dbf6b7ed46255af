/*
 * Immutable typed reading with its timestamp and a quality flag, all required.
 */
using System;

namespace MES.Models
{
    public readonly struct ObcValue<T> : IObcValue
    {
        public required T Value { get; init; }
        public required DateTime Timestamp { get; init; }
        public required bool Quality { get; init; }
    }
}
