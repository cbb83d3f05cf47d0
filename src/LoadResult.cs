/// <summary>
/// The negative values are Failed (-2) and Pending (-1); default(LoadResult) is Idle (0), not
/// Pending.
/// </summary>
public enum LoadResult : int
{
	Failed = -2,
	Pending = -1,
	Idle = 0,
	Succeeded = 1,
}
