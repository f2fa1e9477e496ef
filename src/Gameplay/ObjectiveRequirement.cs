using System;

namespace Gameplay
{
    /// <summary>A requirement named by a row of a prototype quota.</summary>
    [Serializable]
    public class ObjectiveRequirement { }
}
