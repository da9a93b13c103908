namespace CopyProject_CS
{
	/// <summary>
	/// Whether the running operation verifies the copied files afterwards.
	/// </summary>
	public class SynchronizationController
	{
		public static bool FileCopyVerification = false;
	}
}
