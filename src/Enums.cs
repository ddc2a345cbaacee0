/*
 * Three enums of named choices; BiomeMode and Soundtrack share their first five names and differ
 * only in CreepyMix against Remixed, while HomePlays names four day and night options.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TALTATO.TotemOfSongs
{
    public enum BiomeMode
    {
        Vanilla,
        Silent,
        SilentNight,
        SilentDay,
        Dramatic,
        CreepyMix
    }

    public enum HomePlays
    {
        DayOnly,
        Always,
        DayNight,
        NightOnly
    }

    public enum Soundtrack
    {
        Vanilla,
        Silent,
        SilentNight,
        SilentDay,
        Dramatic,
        Remixed
    }
}
