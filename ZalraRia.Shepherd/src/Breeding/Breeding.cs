using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// The byte base keeps these values in 0 to 255.
    /// </summary>
    public enum BreedingVerb : byte
    {
        Help,
        Breed,
        Stars,
    }


    /// <summary>RNG seam for pure tests.</summary>
    public interface IBreedingRandom
    {
        /// <summary>[0, 1).</summary>
        double Value();
        /// <summary>[minInclusive, maxExclusive).</summary>
        int Range(int minInclusive, int maxExclusive);
    }

    /// <summary>Parent→child stat inheritance mode.</summary>
    public enum InheritanceMode
    {
        Vanilla,
        BestParentUniform,
        ParentMean,
    }
}
