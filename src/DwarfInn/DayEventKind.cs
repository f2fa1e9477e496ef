/*
 * Classifies a day event as Instant or Ranged in one byte.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;

namespace DwarfInn
{
    public enum DayEventKind : byte { Instant, Ranged }
}
