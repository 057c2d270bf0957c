using UnityEngine;

/// <summary>Renders one low-cost mask+outline pair for the current sword after normal scene rendering, so the hand and tools stay bright and unhidden.</summary>
public sealed class ForgeInteractionOutline : MonoBehaviour
{
    private Material material;
    private Material mask;
    private Transform selected;
    private MeshFilter[] meshes;

    /// <summary>Rebuilds the forged-mesh cache after a material/object replacement keeps the same sword root.</summary>
    public void RefreshSword(Transform target) { if (selected == target) meshes = target.GetComponentsInChildren<MeshFilter>(); }

    /// <summary>Selects the overlay target. Null hides the outline.</summary>
    public void Select(Transform target)
    {
        // Reselecting the same target keeps the cached mesh list.
        if (selected == target) return;
        selected = target;
        meshes = target != null ? target.GetComponentsInChildren<MeshFilter>() : null;
    }

    private void Awake()
    {
        // These materials are created here and destroyed in OnDestroy.
        material = new Material(Resources.Load<Shader>("Forge/InteractionOutline"));
        mask = new Material(Resources.Load<Shader>("Forge/InteractionMask"));
    }

    private void LateUpdate()
    {
        if (selected == null || meshes == null) return;
        foreach (var mesh in meshes)
        {
            // Text meshes, inactive objects and meshless filters get no outline.
            if (mesh == null || !mesh.gameObject.activeInHierarchy || mesh.sharedMesh == null || mesh.GetComponent<TextMesh>() != null) continue;
            var sourceRenderer = mesh.GetComponent<MeshRenderer>();
            if (sourceRenderer == null || !sourceRenderer.enabled) continue;
            for (int submesh = 0; submesh < mesh.sharedMesh.subMeshCount; submesh++)
            {
                // Graphics.DrawMesh queues for one frame only, so both passes are queued every
                // LateUpdate, mask first, for each submesh, with no shadows or light probes.
                Graphics.DrawMesh(mesh.sharedMesh, mesh.transform.localToWorldMatrix, mask, mesh.gameObject.layer, null, submesh, null, false, false, false);
                Graphics.DrawMesh(mesh.sharedMesh, mesh.transform.localToWorldMatrix, material, mesh.gameObject.layer, null, submesh, null, false, false, false);
            }
        }
    }

    private void OnDestroy() { if (material != null) Destroy(material); if (mask != null) Destroy(mask); }
}
