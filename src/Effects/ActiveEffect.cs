/*
 * Holds effect state. ActiveEffect is a mutable timer for one of the local player's effects and
 * counts down every frame. RemoteEffect is a fixed snapshot of another player's effect with an
 * absolute end time.
 */
using UnityEngine;

namespace MineCompany.Effects;

internal sealed class ActiveEffect
{
    internal McEffect Id;
    internal int Amplifier;
    internal float Remaining;
    internal float Total;
    internal float TickAccumulator;
}

internal readonly struct RemoteEffect
{
    internal readonly McEffect Id;
    internal readonly int Amplifier;
    internal readonly float EndTime;
    internal RemoteEffect(McEffect id, int amplifier, float endTime)
    {
        Id = id; Amplifier = amplifier; EndTime = endTime;
    }
}
