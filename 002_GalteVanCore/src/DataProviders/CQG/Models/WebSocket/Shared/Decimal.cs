/*
 * Protobuf-net type that stores a number as a long whole part in Significand and a count of
 * billionths in Exponent, with implicit conversions to and from System.Decimal.
 */
using System;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared
{
    [ProtoContract]
    public class Decimal
    {
        [ProtoMember(2)] public int Exponent;
        [ProtoMember(1)] public long Significand;

        /// <summary>
        /// The parameterless constructor lets protobuf-net create an instance before it fills the
        /// fields.
        /// </summary>
        public Decimal()
        {
        }

        public Decimal(long units, int nanos)
        {
            Significand = units;
            Exponent = nanos;
        }

        private static readonly decimal NanoFactor = 1_000_000_000;

        /// <summary>
        /// For example, Significand 12 and Exponent 500000000 give 12 + 0.5 = 12.5; dividing by the
        /// decimal NanoFactor keeps the fraction exact.
        /// </summary>
        public static implicit operator decimal(Decimal grpcDecimal)
        {
            return grpcDecimal.Significand + grpcDecimal.Exponent / NanoFactor;
        }

        public static implicit operator Decimal(decimal value)
        {
            // ToInt64 truncates toward zero and throws OverflowException outside the long range.
            // For -1.25, units is -1 and the remainder -0.25 gives nanos -250000000, while any
            // digits past the ninth decimal place are dropped.
            var units = decimal.ToInt64(value);
            var nanos = decimal.ToInt32((value - units) * NanoFactor);
            return new Decimal(units, nanos);
        }
    }
}
