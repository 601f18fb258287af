using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the custom mesh at the base layer's CustomMeshScale. An InputField on the same object edits
/// that scale; a new value rescales the mesh and reruns the base layer's mesh update.
/// </summary>
public class MeshScaleListener : MonoBehaviour
{
    InputField field;

    void Awake()
    {
        field = GetComponent<InputField>();
        if (field)
        {
            field.onEndEdit.AddListener(ScaleTyped);
        }
    }

    void ScaleTyped(string s)
    {
        float scale;
        BaseLayerUIContext context = BaseLayer.Instance.UIContext;
        // Unreadable or non-positive input shows the current scale again.
        if (context == null || !float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out scale) || scale <= 0f)
        {
            UpdateScale();
            return;
        }
        context.CustomMeshScale = scale;
        // PostLoadMesh calls UpdateScale, then redoes the UV mask and prepacking for the new size.
        BaseLayer.Instance.PostLoadMesh();
    }

    public void UpdateScale()
    {
        BaseLayerUIContext context = BaseLayer.Instance.UIContext;
        if (context == null)
        {
            return;
        }
        Singleton<CustomMeshLoader>.Instance.customMeshParent.transform.localScale = Vector3.one * context.CustomMeshScale;
        Singleton<CustomMeshLoader>.Instance.UpdateCustomMeshBoundsUI();
        if (field)
        {
            field.text = context.CustomMeshScale.ToString(CultureInfo.InvariantCulture);
        }
    }
}
