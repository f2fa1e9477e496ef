/*
 * Polls the linked ladder each frame and pushes its occupied state to the hatch mesh, the mesh
 * collider and the landing board. Work happens only when that state changes.
 */
namespace Pirateers
{
    using UnityEngine;

    public sealed class PirateersLookoutHatch : MonoBehaviour
    {
        public PirateersLookoutLadder ladder;
        public MeshFilter meshFilter;
        public MeshCollider meshCollider;
        public Mesh openMesh;
        public Mesh closedMesh;
        public GameObject landingBoard;
        private bool initialized, opened;

        private void OnEnable() => Apply(ladder && ladder.IsOccupied);
        private void Update() => Apply(ladder && ladder.IsOccupied);

        public void Apply(bool open)
        {
            // The first call always gets through because initialized is false, and later calls
            // with the same state return early. Any missing mesh reference turns the whole method
            // into a no-op.
            if (!meshFilter || !meshCollider || !openMesh || !closedMesh || initialized && opened == open) return;
            initialized = true;
            opened = open;
            Mesh mesh = openMesh;
            meshFilter.sharedMesh = mesh;
            meshCollider.sharedMesh = mesh;
            // The landing board is active only while the hatch is not open, which is while nobody
            // is on the ladder.
            if (landingBoard) landingBoard.SetActive(!open);
        }
    }
}
