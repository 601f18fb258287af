/*
 * Passes a press on the blocker to its initiator as a BlockerPressed message, then destroys the
 * blocker.
 */
using UnityEngine;

public class BlockerCanvas : MonoBehaviour
{
	GameObject initiator;
	const string pressedMessage = "BlockerPressed";
	public void Init(GameObject init)
	{
		initiator = init;
	}

	public void BlockerPressed()
	{
		if (initiator)
		{
			initiator.SendMessage(pressedMessage);
		}
		Close();
	}

	public void Close()
	{
		Destroy(gameObject);
	}
}
