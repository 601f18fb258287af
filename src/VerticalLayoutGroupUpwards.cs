/*
 * Vertical layout group that, whenever its children change, moves its own world Y to 10 plus the
 * summed child heights and spacings, keeping x and z. Spacing is added only between children, so
 * three children 20 high with spacing 5 give Y = 10 + 60 + 10 = 80.
 */
using UnityEngine;
using UnityEngine.UI;

public class VerticalLayoutGroupUpwards : VerticalLayoutGroup {

    protected override void OnTransformChildrenChanged()
    {
        base.OnTransformChildrenChanged();
        // Gather the children now: the layout pass that would do it comes later.
        CalculateLayoutInputHorizontal();

        Vector3 originalPosition = transform.position;
        float height = 10f;
        for (int i = 0; i < rectChildren.Count; i++)
        {
            height += rectChildren[i].rect.height;
            if (i > 0)
            {
                height += spacing;
            }
        }
        transform.position = new Vector3(originalPosition.x, height, originalPosition.z);
    }
}
