using System.Linq;
using UnityEngine;

namespace RenteNo;

// Remembers the materials and meshes of its own renderers and destroys only
// those when this component is destroyed.
internal sealed class SaddleGeometryLifetime : MonoBehaviour
{
    private Object[] owned = System.Array.Empty<Object>();
    private int creator;
    internal void Capture()
    {
        // Records which component captured the list, so destruction frees the objects only when
        // the same instance that captured them is being destroyed.
        creator = GetInstanceID();
        owned = GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(r => new Object[] { r.sharedMaterial, r.GetComponent<MeshFilter>()?.sharedMesh })
            .Where(o => o).Distinct().ToArray();
    }

    private void OnDestroy()
    {
        // A copy made by Instantiate has a new instance ID and shares the originals' assets, so it
        // must not destroy them.
        if (creator != GetInstanceID()) return;
        foreach (Object o in owned)
            if (o) Object.Destroy(o);
    }
}
