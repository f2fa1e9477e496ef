using UnityEngine;

namespace Pirateers
{
  /// <summary>Keep the stowed sail model hidden while the rigged ship sail has it.</summary>
  public sealed class PirateersSailEquipmentVisual : MonoBehaviour
  {
    private PirateersItem item;
    private Renderer[] meshes;
    private bool hidden;

    private void Awake()
    {
      item = GetComponent<PirateersItem>();
      meshes = GetComponentsInChildren<Renderer>(true);
    }

    private void LateUpdate()
    {
      var installed = item && item.IsInstalled;
      // Renderers are toggled only when the installed state changes, so per-frame cost stays at
      // one comparison; a missing item counts as not installed and shows the model.
      if (installed == hidden) return;
      hidden = installed;
      foreach (var mesh in meshes)
        if (mesh) mesh.enabled = !hidden;
    }
  }
}
