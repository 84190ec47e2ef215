namespace FssOved
{
	/// <summary>
	/// The status words of a claim entry; native callers get the number, 0 meaning none.
	/// </summary>
	public enum OkvedStatus
	{
		SEND = 1,
	}
}
