namespace SeldaLix.AppEngine
{
	/// <summary>
	/// Handle of a running asynchronous test: the test checks IsStopped and ends when it is set.
	/// </summary>
	public class StoppableAsyncTest
	{
		public bool IsStopped { get; set; }
	}
}
