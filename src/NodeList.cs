/*
 * A doubly linked list. ListNode carries the Previous/Next links and the low-level linking steps,
 * NodeList keeps Head and an item count, and NodeListEnumerator walks from Head. Only NodeList's
 * own methods update the count, so nodes linked directly through ListNode are not counted. Add
 * puts nodes at the front, AddAtEnd walks to the tail first, and Add(NodeList) moves a whole list
 * to the front and empties the source.
 */
using System;
using System.Collections;
using UnityEngine;

public class ListNode
{
    public ListNode Previous;
    public ListNode Next;

    public ListNode()
    {
        Previous = (Next = null);
    }

    /// <summary>
    /// Links this node right after obj and repairs the back link of obj's old successor.
    /// </summary>
    public void InsertAfter(ListNode obj)
    {
        if (obj.Next != null)
        {
            obj.Next.Previous = this;
        }
        Next = obj.Next;
        Previous = obj;
        obj.Next = this;
    }

    public void AppendToEnd(ListNode first)
    {
        // Walks from first to the tail, so appending takes one step per node already in the chain.
        for (; first.Next != null; first = first.Next)
        {
        }
        first.Next = this;
        Previous = first;
        Next = null;
    }

    /// <summary>
    /// Links this node just before obj. Head is not known here, so NodeList.InsertBefore updates
    /// it.
    /// </summary>
    public void InsertBefore(ListNode obj)
    {
        if (obj.Previous != null)
        {
            obj.Previous.Next = this;
        }
        Next = obj;
        Previous = obj.Previous;
        obj.Previous = this;
    }

    /// <summary>
    /// Joins the neighbours to each other and leaves this node detached. The owning NodeList must
    /// move its Head first if this node was the head.
    /// </summary>
    public void Remove()
    {
        if (Previous != null)
        {
            Previous.Next = Next;
        }
        if (Next != null)
        {
            Next.Previous = Previous;
        }
        Previous = (Next = null);
    }

    /// <summary>
    /// Detaches every node after this one, but leaves this node's own Next as it was.
    /// </summary>
    public void ClearForward()
    {
        ListNode node = Next;
        ListNode following;
        for (; node != null; node = following)
        {
            following = node.Next;
            node.Previous = (node.Next = null);
        }
    }

    public void ClearList()
    {
        // Rewinds to the first node so the whole chain is cleared, then drops that node's Next,
        // which ClearForward leaves set.
        ListNode node = this;
        for (; node.Previous != null; node = node.Previous)
        {
        }
        node.ClearForward();
        node.Next = null;
    }

    public ListNode FindLast()
    {
        ListNode node = this;
        for (; node.Next != null; node = node.Next)
        {
        }
        return node;
    }
}
public class NodeListEnumerator : IEnumerator
{
    public readonly NodeList List;
    public int Index = -1;
    public ListNode CurrentNode => Node;
    object IEnumerator.Current => CurrentNode;

    public ListNode Node;
    public ListNode NextNode;

    public NodeListEnumerator(NodeList list)
    {
        List = list;
    }

    public bool MoveNext()
    {
        // NextNode is read before the caller sees Node, so a foreach body can remove the current
        // node (Remove nulls its Next) without ending the walk.
        if (Index < 0)
        {
            Node = List.Head;
            NextNode = ((Node == null) ? null : Node.Next);
        }
        else
        {
            Node = NextNode;
            NextNode = ((Node == null) ? null : Node.Next);
        }
        Index++;
        return Node != null;
    }

    public void Reset()
    {
        Index = -1;
        Node = null;
    }
}

public class NodeList : IEnumerable
{
    public ListNode Head;

    public int Count
    {
        get
        {
            return ItemCount;
        }
        set
        {
            ItemCount = value;
        }
    }
    public int ItemCount;

    public IEnumerator GetEnumerator()
    {
        return new NodeListEnumerator(this);
    }

    /// <summary>
    /// Shares the nodes rather than copying them: both lists point at the same chain but keep
    /// separate counts.
    /// </summary>
    public NodeList(NodeList list)
    {
        ItemCount = list.ItemCount;
        Head = list.Head;
    }

    public NodeList()
    {
        ItemCount = 0;
        Head = null;
    }

    public void AddAtEnd(ListNode obj)
    {
        // An empty list makes obj the Head; otherwise the tail is found by walking, so this is
        // linear in the length.
        if (Head == null)
        {
            Head = obj;
        }
        else
        {
            obj.AppendToEnd(Head);
        }
        ItemCount++;
    }

    public void Add(ListNode obj)
    {
        // Prepends in constant time, so items added with Add are enumerated newest first.
        if (Head != null)
        {
            Head.Previous = obj;
        }
        obj.Next = Head;
        Head = obj;
        ItemCount++;
    }

    /// <summary>
    /// The first argument is the new node, and it is placed after add, which is already in the
    /// list.
    /// </summary>
    public void InsertAfter(ListNode obj, ListNode add)
    {
        obj.InsertAfter(add);
        ItemCount++;
    }

    public void InsertBefore(ListNode obj, ListNode add)
    {
        obj.InsertBefore(add);
        // If add was the head, obj now precedes it and becomes Head.
        if (add == Head)
        {
            Head = obj;
        }
        ItemCount++;
    }

    public void Remove(ListNode obj)
    {
        // Head moves on before unlinking, because Remove clears obj's links. The count drops even
        // if obj was not in this list.
        if (obj == Head)
        {
            Head = Head.Next;
        }
        obj.Remove();
        ItemCount--;
    }

    public void Remove(int index)
    {
        ListNode obj = GetAt(index);
        if (obj != null)
        {
            Remove(obj);
        }
    }

    /// <summary>
    /// Walks the list linearly. A negative or too-large index logs a warning and returns null: with
    /// 3 items, GetAt(3) warns and reports Max Index #3.
    /// </summary>
    public ListNode GetAt(int i)
    {
        int index = 0;
        foreach (ListNode item in this)
        {
            if (index++ == i)
            {
                return item;
            }
        }
        Debug.LogWarning("ElementIndex #" + i + " is incorrect (Max Index = #" + ItemCount + ")");
        return null;
    }

    public int IndexOf(ListNode obj)
    {
        // A null node gives -1 without a warning, while a node that is not found gives -1 with
        // one.
        if (obj == null)
        {
            return -1;
        }
        int index = 0;
        foreach (ListNode item in this)
        {
            if (item == obj)
            {
                return index;
            }
            index++;
        }
        Debug.LogWarning("Element isn't in this list!");
        return -1;
    }

    public ListNode GetLast()
    {
        if (Head == null)
        {
            return null;
        }
        ListNode node = Head;
        for (; node.Next != null; node = node.Next)
        {
        }
        return node;
    }

    public void Clear()
    {
        if (Head != null)
        {
            Head.ClearList();
            Head = null;
        }
        ItemCount = 0;
    }

    public void Add(NodeList list)
    {
        // The other list's nodes go in front, because its tail is linked to this Head. Adding list
        // [A, B] to this [C, D] gives [A, B, C, D] and leaves list empty with count 0.
        if (list.Head != null)
        {
            if (Head != null)
            {
                ListNode node = list.Head;
                for (; node.Next != null; node = node.Next)
                {
                }
                node.Next = Head;
                Head.Previous = node;
            }
            ItemCount += list.ItemCount;
            Head = list.Head;
            list.ItemCount = 0;
            list.Head = null;
        }
    }
}
