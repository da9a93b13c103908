namespace CopyProject_CS
{
	/// <summary>
	/// One pre-flight check's outcome. A struct, because the controller changes its one errReport
	/// field and stores a copy of it under each key.
	/// </summary>
	public struct ErrorReport
	{
		public bool result;
		public string comments;
	}
}
