namespace BCCL
{
	/// <summary>
	/// The outcome of a piece of work run on a thread; every request is one (MelvaVex.Proxy.ABase).
	/// </summary>
	public class ThreadResult
	{
		public bool success;
	}
}
