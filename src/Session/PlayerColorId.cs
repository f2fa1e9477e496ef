/*
 * Byte enum of six player colours, Teal (0) through Rose (5).
 */
using UnityEngine;

namespace Session
{
    public enum PlayerColorId : byte
    {
        Teal,
        Amber,
        Coral,
        Violet,
        Moss,
        Rose
    }
}
