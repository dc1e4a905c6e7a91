/*
 * Feeds the breeding random interface from UnityEngine.Random through one shared instance; the
 * private constructor allows no other instance.
 */
using ZalraRia.Shepherd.Breeding;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>Unity's generator for the yield rolls.</summary>
public sealed class YieldDice : IBreedingRandom
{
    public static readonly YieldDice Instance = new YieldDice();

    YieldDice()
    {
    }

    public double Value() => Random.value;

    public int Range(int minInclusive, int maxExclusive) => Random.Range(minInclusive, maxExclusive);
}
