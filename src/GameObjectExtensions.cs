/*
 * Walks parents upward from the object's parent, excluding the object itself. FirstAncestorOfType
 * returns the nearest component of T, LastAncestorOfType the one closest to the root, and both
 * return null when none exists.
 */
using UnityEngine;

public static class GameObjectExtensions
{
    public static T FirstAncestorOfType<T>(this GameObject gameObject) where T : Component
    {
        var aMum = gameObject.transform.parent;
        T aComponent = null;
        while (aMum != null && (aComponent = aMum.GetComponent<T>()) == null)
        {
            aMum = aMum.parent;
        }
        return aComponent;
    }
    public static T LastAncestorOfType<T>(this GameObject gameObject) where T : Component
    {
        var aMum = gameObject.transform.parent;
        T lastHit = null;
        while (aMum != null)
        {
            var hit = aMum.gameObject.GetComponent<T>();
            if (hit != null)
            {
                lastHit = hit;
            }
            aMum = aMum.parent;
        }
        return lastHit;
    }
}
