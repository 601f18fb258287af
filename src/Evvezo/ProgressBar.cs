/*
 * Shows a slider and a text label that report the progress of a task. StartProgress makes the
 * object active, keeps the status text as a prefix and sets the range and value. UpdateProgress,
 * Increment and DoneProgress later reuse that prefix and the slider's maximum, so StartProgress
 * has to run first. DoneProgress fills the bar, raises OnCompleteEvent and hides the object half a
 * second later through a delayed KillAfter. StartProgress and ShowStatic cancel that delayed hide,
 * so a bar reused for a new task stays visible.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Evvezo
{
    public class ProgressBar : MonoBehaviour
    {
        public Slider Slider;
        public Text Text;

        /// <summary>
        /// Status prefix from StartProgress, reused to rebuild the label on every later update.
        /// </summary>
        string doingText;
        public enum MessageFormat
        {
            CountMode,
            PercentageMode
        }

        public delegate void OnComplete();
        public event OnComplete OnCompleteEvent;

        public void StartProgress(string status, float current, float max, MessageFormat msgFormat = MessageFormat.CountMode)
        {
            // Cancels a hide still pending from an earlier DoneProgress; without it the bar shown
            // here would switch off within half a second.
            CancelInvoke("KillAfter");
            gameObject.SetActive(true);

            doingText = status;
            // maxValue is set before value, so the Slider does not clamp value to the old maximum.
            Slider.maxValue = max;
            Slider.value = current;

            switch (msgFormat)
            {
                case MessageFormat.CountMode:
                default:
                    Text.text = string.Format(status + " {0} of {1}...", current, max);
                    break;

                case MessageFormat.PercentageMode:
                    // Example: current 1 and max 3 give 100 / 3 = 33.33, shown with F0 as "33 %".
                    Text.text = string.Format(status + " {0:F0} %", (current * 100) / max);
                    break;
            }
        }

        public void UpdateProgress(float current, MessageFormat msgFormat = MessageFormat.CountMode)
        {
            Slider.value = current;

            switch (msgFormat)
            {
                case MessageFormat.CountMode:
                default:
                    Text.text = string.Format(doingText + " {0} of {1}...", current, Slider.maxValue);
                    break;

                case MessageFormat.PercentageMode:
                    Text.text = string.Format(doingText + " {0:F0} %", (current * 100) / Slider.maxValue);
                    break;
            }

        }
        public void ShowStatic(string status)
        {
            Debug.Log("Show Static: " + status);
            CancelInvoke("KillAfter");
            gameObject.SetActive(true);

            // Empties the slider but keeps its maximum; the label shows only the status, without
            // counts.
            Slider.value = 0;
            Text.text = status;
        }


        public void DoneProgress(MessageFormat msgFormat = MessageFormat.CountMode)
        {
            UpdateProgress(Slider.maxValue, msgFormat);

            if (OnCompleteEvent != null)
                OnCompleteEvent();

            Invoke("KillAfter", .5f);


        }

        public void KillAfter()
        {
            gameObject.SetActive(false);
        }

        public bool Increment(MessageFormat msgFormat = MessageFormat.CountMode)
        {
            // Steps only while the new value stays below the maximum. Example with max 5: value 3
            // becomes 4 and true is returned; at 4 the step to 5 is not below 5, so DoneProgress
            // sets 5, fires the event and false is returned.
            if (Slider.value + 1 < Slider.maxValue)
            {
                Slider.value++;

                switch (msgFormat)
                {
                    case MessageFormat.CountMode:
                    default:
                        Text.text = string.Format(doingText + " {0} of {1}...", Slider.value, Slider.maxValue);
                        break;

                    case MessageFormat.PercentageMode:
                        Text.text = string.Format(doingText + " {0:F0} %", (Slider.value * 100) / Slider.maxValue);
                        break;
                }

                return true;
            }
            else
            {
                DoneProgress(msgFormat);
                return false;
            }

        }

    }
}
