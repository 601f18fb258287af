using Slash.Unity.DataBind.Foundation.Setters;
using UnityEngine;
using UI = UnityEngine.UI;

namespace Slash.Unity.DataBind.UI.Unity.Setters
{
	/// <summary>
	/// Sets the value of a <see cref="UI.InputField"/> component based on a float value.
	/// </summary>
	[AddComponentMenu("Data Bind/UnityUI/Setters/[DB] Input Field Float Setter (Unity)")]
	public class InputFieldFloatSetter : ComponentSingleSetter<UnityEngine.UI.InputField, float>
	{
		/// <summary>
		/// Format used for converting value to string.
		/// </summary>
		public string FormatString = "F2";

		/// <summary>
		/// Called when value changed.
		/// </summary>
		/// <param name="newValue">New value.</param>
		protected override void OnValueChanged(float newValue)
		{
			// Skips the update when no InputField is bound.
			if (Target != null)
			{
				// Uses the current culture, so "F2" can give "1,50" in a locale that uses a
				// decimal comma, which the invariant-culture parse in ForwardInputToSlider
				// rejects.
				this.Target.text = newValue.ToString(this.FormatString);
			}
		}
	}
}
