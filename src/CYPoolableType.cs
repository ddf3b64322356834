/// <summary>
/// An object that CYObjectPool hands out and takes back.
/// </summary>
public interface CYPoolableType
{
	// called when the pool hands the object out
	void ObjectPoolInit();
	// called when the object goes back to the pool
	void ObjectPoolRecycle();
}
