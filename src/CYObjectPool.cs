using System.Collections.Generic;

/// <summary>
/// A stock of reusable objects. It starts with startSize objects (none when startSize is 0 or
/// less). When it runs dry, an expandable pool adds a block of blockSize objects; any other pool
/// makes one object at a time, on demand.
/// </summary>
public class CYObjectPool<T> where T : CYPoolableType, new()
{
	Stack<T> _stock;
	int _blockSize;
	bool _expandable;

	public CYObjectPool(int startSize, int blockSize, bool expandable)
	{
		_stock = new Stack<T>(startSize > 0 ? startSize : 0);
		_blockSize = blockSize;
		_expandable = expandable;
		if (startSize > 0)
		{
			AddObjects(startSize);
		}
	}

	protected virtual void AddObjects(int count)
	{
		for (int i = 0; i < count; i++)
		{
			_stock.Push(new T());
		}
	}

	/// <summary>
	/// Returns null (default) only when AddObjects could not make an object.
	/// </summary>
	public virtual T NewObject()
	{
		if (_stock.Count == 0)
		{
			AddObjects(_expandable && _blockSize > 0 ? _blockSize : 1);
			if (_stock.Count == 0)
			{
				return default(T);
			}
		}
		T obj = _stock.Pop();
		obj.ObjectPoolInit();
		return obj;
	}

	public virtual void Recycle(T obj)
	{
		obj.ObjectPoolRecycle();
		_stock.Push(obj);
	}
}
