/*
 * Animates a radial-fill Image as a spinner. Each frame fillAmount moves at rotateSpeed times a
 * sine pulse ranging from 0.5 to 2.5. On reaching 0 or 1, both the fill direction and the sign of
 * the speed flip, so the fill unwinds.
 */
using UnityEngine;
 using UnityEngine.UI;
 public class LoadingCircle : MonoBehaviour
{
 	Image image; public Color color1,color2; bool fillClockwise;
 	public Image parentImage;
 	public float rotateSpeed = 20f;
 	void Start()
	{
 		image = GetComponent<Image>();
 		parentImage = transform.parent.GetComponent<Image>();
 	}
 	void Update()
	{
 		image.fillAmount+= rotateSpeed * (Mathf.Sin(Time.time*Mathf.PI) + 1.5f)* Time.deltaTime;
 		
 		if(image.fillAmount>=1 || image.fillAmount<=0)
		{
 			fillClockwise = !fillClockwise;
 			image.fillClockwise = fillClockwise;
 			
 			rotateSpeed*=-1;
 		}
  	}
}
