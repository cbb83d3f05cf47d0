/// <summary>
/// Three attachment kinds; Empty is 0, so default(AttachmentKind) and unassigned fields start as
/// Empty.
/// </summary>
public enum AttachmentKind : int
{
	Empty = 0,
	Kind01 = 1,
	Kind02 = 2,
}
