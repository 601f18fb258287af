using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sign-in window of the online store.
/// </summary>
public class MegascansLoginWindow : MonoBehaviour {
    public InputField username;
    public InputField password;
}
