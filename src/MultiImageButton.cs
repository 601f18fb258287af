using UnityEngine;
using UnityEngine.UI;

//To be attached to the button gameobject w/ multiple images
public class MultiImageButton : Button {

	private Graphic[] m_graphics;

	protected Graphic[] Graphics
	{
		get
		{
			// Cached on first use. Graphics added later, or inactive under targetGraphic at that
			// moment, are never tinted.
			if (m_graphics == null)
			{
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
			// Any state not listed tints everything black.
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
				// Only ColorTint is handled. Any other transition throws on every state change of
				// an active button.
				throw new System.NotSupportedException();
			}
		}
	}
	
	//Color tween fades one color to another - takes a bool to use either the normal fadeDuration or instant.  Instant is false or zero respectively.
	private void ColorTween(Color targetColor, bool instant)
	{
		// Also guards the Graphics getter, which dereferences targetGraphic.
		if (targetGraphic == null)
			return;

		foreach (Graphic g in Graphics)
		{
			// ignoreTimeScale and useAlpha are true, so fades run while paused and alpha is faded
			// too.
			g.CrossFadeColor(targetColor, instant ? 0f : colors.fadeDuration, true, true);
		}
	}
}
