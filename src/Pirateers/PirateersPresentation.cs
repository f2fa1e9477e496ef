using TMPro;
using UnityEngine;

namespace Pirateers
{
    public sealed class PirateersPresentation : MonoBehaviour
    {
        public static Material RopeMaterial => null;
        public TMP_FontAsset fontAsset;
        public Material splashMaterial;
        public void PlayWaterImpact(Vector3 point, float strength) { }
    }
}
