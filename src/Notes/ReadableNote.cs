using UnityEngine;

namespace Notes
{
    /// <summary>A held item that can be read; the controller lets its holder read it.</summary>
    public class ReadableNote : MonoBehaviour { }
}
