/*
 * Data asset describing a contract by key, display name, icon text, colour and loads.
 */
using UnityEngine;

namespace Pirateers
{
    [CreateAssetMenu(menuName="Project S/Pirateers/Contract")]
    public sealed class PirateersContractDefinition:ScriptableObject
    {
        public string contractKey,displayName,icon;
        public Color color;
        public PirateersContractLoad[]loads;
    }
}
