using UnityEngine;
using UnityEngine.UI;

//To be attached to the button gameobject w/ multiple images
public class MultiImageToggle : Toggle {

	private Graphic[] m_graphics;

	protected Graphic[] Graphics
	{
		get
		{
			if (m_graphics == null)
			{
				// Cached once. Children added later, or inactive on first use, keep their old
				// tint.
				m_graphics = targetGraphic.transform.GetComponentsInChildren<Graphic>();
			}
			return m_graphics;
		}
	}

	protected override void DoStateTransition(SelectionState state, bool instant)
	{
		Color targetColor;
		
		// Use the Switch function to figure out what color to tint our graphics based on what state the button is in
		switch (state)
		{
		case SelectionState.Normal:
			targetColor = colors.normalColor;
			break;
		case SelectionState.Highlighted:
			targetColor = colors.highlightedColor;
			break;
		case SelectionState.Pressed:
			targetColor = colors.pressedColor;
			break;
		case SelectionState.Disabled:
			targetColor = colors.disabledColor;
			break;
		default:
			// States not listed tint the toggle black.
			targetColor = Color.black;
			break;
		}
		
		// Tells the button what to do when we tell it to change colors
		// Instant means it happens right away
		if (gameObject.activeInHierarchy)
		{
			switch (transition)
			{
			case Transition.ColorTint:
				ColorTween(targetColor * colors.colorMultiplier, instant);
				break;
			default:
				// Only ColorTint is supported. Other transitions throw when an active toggle
				// changes state.
				throw new System.NotSupportedException();
			}
		}
	}
	
	//Color tween fades one color to another - takes a bool to use either the normal fadeDuration or instant.  Instant is false or zero respectively.
	private void ColorTween(Color targetColor, bool instant)
	{
		// Also guards the Graphics getter, which reads targetGraphic.
		if (targetGraphic == null)
			return;
		
		foreach (Graphic g in Graphics)
		{
			// Fades ignore time scale and include alpha.
			g.CrossFadeColor(targetColor, instant ? 0f : colors.fadeDuration, true, true);
		}
	}
}
