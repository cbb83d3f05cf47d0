/// <summary>
/// Tracks references manually: Retain increments the count, and Release decrements it and calls
/// OnZeroReferences when it reaches zero.
/// </summary>
public class RefCountedObject
{
    public int RefCount;
    public RefCountedObject Retain()
    {
        RefCount++;
        return this;
    }
    public void Release()
    {
        CAssert.Check(RefCount > 0, "");
        RefCount--;
        if (RefCount == 0)
        {
            OnZeroReferences();
        }
    }
    /// <summary>
    /// Runs each time Release brings the count to zero; the base version does nothing.
    /// </summary>
    public virtual void OnZeroReferences()
    {
    }
}
