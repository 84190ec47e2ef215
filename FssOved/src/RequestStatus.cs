namespace FssOved
{
	/// <summary>
	/// The requestStatus words of the service; native callers get the number, 0 meaning none.
	/// </summary>
	public enum RequestStatus
	{
		ACCEPTED = 1,
	}
}
