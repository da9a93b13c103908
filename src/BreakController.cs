namespace CopyProject_CS
{
	/// <summary>
	/// Set by the progress window's Abort button and read by the copy loops.
	/// </summary>
	public class BreakController
	{
		public static bool BreakSign = false;
	}
}
