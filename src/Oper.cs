using UnityEngine;

public class Oper : MonoBehaviour {
    public int Resolution = 2048;

    public int Value = 1;
    void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
        // Logs every frame, e.g. 2048 >> 1 = 1024, 2048 >> 3 = 256.
        Debug.Log(Resolution >> Value);
	}
}
