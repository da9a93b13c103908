namespace CopyProject_CS
{
	/// <summary>
	/// A local folder and the UNC name it is shared under. A struct, because ScoutShares changes
	/// one instance and adds a copy of it for each share.
	/// </summary>
	public struct DirectorySharing
	{
		public string localName;
		public string uncName;
	}
}
