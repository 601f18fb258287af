using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs work handed in from worker threads on the main loop: Dispatcher.Dispatch queues an
/// action, and the helper object that EnsureHelper creates runs the queue in its Update, in order.
/// </summary>
public class UnityThreadHelper : MonoBehaviour
{
    public class ActionDispatcher
    {
        readonly Queue<Action> queue = new Queue<Action>();

        public void Dispatch(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
            }
        }

        // Runs what was queued before this call; actions queued meanwhile wait for the next frame.
        internal void RunQueued()
        {
            Action[] actions;
            lock (queue)
            {
                actions = queue.ToArray();
                queue.Clear();
            }
            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    static readonly ActionDispatcher dispatcher = new ActionDispatcher();
    static UnityThreadHelper helper;

    public static ActionDispatcher Dispatcher
    {
        get { return dispatcher; }
    }

    /// <summary>Creates the helper object once; call it from the main thread.</summary>
    public static void EnsureHelper()
    {
        if (helper != null)
        {
            return;
        }
        var go = new GameObject("UnityThreadHelper");
        helper = go.AddComponent<UnityThreadHelper>();
        DontDestroyOnLoad(go);
    }

    void Update()
    {
        dispatcher.RunQueued();
    }
}
