/*
 * Records which kind of attachment a sound channel uses and the GameObject it follows; only the
 * kind survives SaveTo and Load, so a reloaded attachment always comes back with a null Anchor.
 */
using UnityEngine;

public class SoundAttachment
{
    public static SoundAttachment DefaultAttachment;

    public AttachmentKind Kind;

    public GameObject Anchor;

    public void SaveTo(ModFile file)
    {
        file.WriteByteValue((byte)Kind);
    }

    public bool Load(ModFile file)
    {
        bool result = true;
        Kind = (AttachmentKind)file.ReadByteValue();
        Anchor = null;
        return result;
    }

    public SoundAttachment()
    {
        Kind = AttachmentKind.Empty;
        Anchor = null;
    }

    /// <summary>
    /// Passing null detaches: the kind becomes Empty and the anchor is cleared.
    /// </summary>
    public void Set(SoundAttachment other)
    {
        if (other != null)
        {
            Kind = other.Kind;
            Anchor = other.Anchor;
        }
        else
        {
            Anchor = null;
            Kind = AttachmentKind.Empty;
        }
    }
}
