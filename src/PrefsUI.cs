/*
 * Switches the UI between scale 1 and 2 and can undo it: Initialize records the scale and whether
 * a stored setting existed, and Cancel restores that scale and deletes the stored setting if none
 * existed before.
 */
using UnityEngine;
using UnityEngine.UI;
using Evvezo;

public class PrefsUI : MonoBehaviour
{
    public Toggle BigUIToggle;

    bool hadSettingOnInit;
    float scaleOnInit = 1;

    public void Initialize()
    {
        scaleOnInit = RetinaConroller.CurrentUIScale;
        hadSettingOnInit = RetinaConroller.HasScaleSetting();
        BigUIToggle.isOn = RetinaConroller.CurrentUIScale == 2;
    }

    public void SetBigUI(bool big)
    {
        RetinaConroller.CurrentUIScale = big ? 2 : 1;
    }

    public void Cancel()
    {
        RetinaConroller.CurrentUIScale = scaleOnInit;
        if (!hadSettingOnInit)
        {
            RetinaConroller.ClearScaleSetting();
        }
    }
}
