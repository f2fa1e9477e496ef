/*
 * Byte enums for what a guest view shows: alert, badge, intent and review. Each starts with None.
 */
using Physical;
using UnityEngine;

namespace DwarfInn
{
    public enum GuestAlertKind : byte { None, Investigating, Fleeing }
    public enum GuestBadgeKind : byte { None, Generous, Asleep }
    public enum GuestIntentKind : byte { None, RoomRequest, RoomKey, Payment }
    public enum GuestReview : byte { None, Positive, Negative }
}
