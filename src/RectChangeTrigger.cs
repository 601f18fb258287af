/*
 * Invokes OnChange when this RectTransform's size changes, only while the object is active in the
 * hierarchy.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
public class RectChangeTrigger : UIBehaviour {

    public UnityEvent OnChange;
    protected override void OnRectTransformDimensionsChange()
    {
        if (gameObject.activeInHierarchy)
            OnChange.Invoke();
    }
}
