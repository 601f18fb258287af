// Stand-in for the host's native file and folder dialog: the user answers it with the input line `browse PATH`.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class NativeDialog
    {
        static readonly Queue<string> answers = new Queue<string>();
        static readonly Queue<Action<string[]>> pending = new Queue<Action<string[]>>();

        // The host calls this on the main thread for `browse PATH`; an empty PATH cancels.
        public static void Answer(string path)
        {
            if (pending.Count > 0)
            {
                Reply(pending.Dequeue(), path);
            }
            else
            {
                answers.Enqueue(path);
            }
        }

        // Replies at once with a path already given, else when the next one is given.
        public static void Ask(string title, string start, bool folder, string[] extensions, Action<string[]> reply)
        {
            Debug.Log("Dialog \"" + title + "\": choose a " + (folder ? "folder" : "file") +
                (extensions != null && extensions.Length > 0 ? " (" + string.Join(", ", extensions) + ")" : string.Empty) +
                (string.IsNullOrEmpty(start) ? string.Empty : " from " + start) + ": browse PATH");
            if (answers.Count > 0)
            {
                Reply(reply, answers.Dequeue());
            }
            else
            {
                pending.Enqueue(reply);
            }
        }

        static void Reply(Action<string[]> reply, string path)
        {
            reply(string.IsNullOrEmpty(path) ? new string[0] : new[] { path });
        }
    }
}
