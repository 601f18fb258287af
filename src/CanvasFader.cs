/*
 * Fades a CanvasGroup in each time the object is enabled and out on request, blocking interaction
 * during fades. Fading out stops any running fade-in, then runs an optional callback, which
 * FadeOutAndDisable uses to deactivate the object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
public class CanvasFader : MonoBehaviour
{
    public static readonly float fadeTimer = 0.15f;

    private CanvasGroup cg;

    public bool FadeAtStart = true;

    private Coroutine fadeIn;

    // Use this for initialization
    void Awake()
    {
        cg = GetComponent<CanvasGroup>();
    }

    private void OnEnable()
    {
        // Setting FadeAtStart false skips only the next enable's fade-in, since it is set back to
        // true here.
        if(FadeAtStart)
            fadeIn = StartCoroutine(FadeInRoutine());
        else 
            FadeAtStart = true;
    }

    public void FadeIn()
    {
        gameObject.SetActive(true);
    }

    public void FadeOut(UnityAction endAction=null)
    {
        StartCoroutine(FadeOutRoutine(endAction));
    }

    public void FadeOutAndDisable()
    {
        StartCoroutine(FadeOutRoutine(Disable));
    }

    private void Disable()
    {
        gameObject.SetActive(false);
    }

    IEnumerator FadeOutRoutine(UnityAction endAction)
    {
        if (fadeIn != null)
            StopCoroutine(fadeIn);
        cg.interactable = false;
        // Always starts from fully opaque; a fade-in still running is stopped.
        float alpha = 1f;
        while (alpha > 0f)
        {
            yield return null;
            // Each frame subtracts deltaTime/0.15, so at 60 fps a step is about 0.11 and the fade
            // takes about nine frames.
            alpha -= (Time.deltaTime * (1.0f/fadeTimer));
            cg.alpha = alpha;
        }

        if (endAction != null)
            endAction();
    }

    IEnumerator FadeInRoutine()
    {
        cg.interactable = false;
        float alpha = 0f;
        cg.alpha = alpha;

        while (alpha < 1f)
        {
            yield return null;
            alpha += (Time.deltaTime * (1.0f / fadeTimer));
            cg.alpha = alpha;
        }

        // Input is re-enabled only once fully visible; a fade-out started meanwhile leaves it
        // disabled.
        cg.interactable = true;
    }
}
