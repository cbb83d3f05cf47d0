/// <summary>
/// Pushes itself onto a singly linked stack through the head passed by ref; Unlink detaches every
/// following node.
/// </summary>
public class StackNode
{
    public StackNode Next;
    public object Value;

    public StackNode(ref StackNode head, object o)
    {
        Next = head;
        head = this;
        Value = o;
    }

    public void Unlink()
    {
        while (Next != null)
        {
            StackNode following = Next.Next;
            Next.Next = null;
            Next = following;
        }
    }
}
