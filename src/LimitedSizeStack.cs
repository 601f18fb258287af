/*
 * Bounded stack on a linked list. Push adds at the front and drops the oldest item from the back
 * once Count exceeds the limit, while Pop and Peek read the front and need the list to be
 * non-empty.
 */
using System.Collections.Generic;

public class LimitedSizeStack<T> : LinkedList<T>
{
	private readonly int _maxSize;

	public LimitedSizeStack(int maxSize)
	{
		_maxSize = maxSize;
	}

	public void Push(T item)
	{
		AddFirst(item);

		if (Count > _maxSize)
		{
			RemoveLast();
		}
	}

	public T Pop()
	{
		T item =  First.Value;
		RemoveFirst();
		return item;
	}

	internal T Peek() {
		return First.Value;
	}
}
