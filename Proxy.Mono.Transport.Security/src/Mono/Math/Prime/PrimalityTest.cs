/*
 * Declares the primality-test callback signature and its confidence levels, ordered from weakest
 * to Provable.
 */
using System;

using Mono.Math;

namespace Mono.Math.Prime
{
    public enum ConfidenceFactor {
        ExtraLow,
        Low,
        Medium,
        High,
        ExtraHigh,
        Provable
    }

    public delegate bool PrimalityTest (BigInteger bi, ConfidenceFactor confidence);
}
