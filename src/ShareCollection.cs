using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CopyProject_CS
{
	/// <summary>
	/// Share types as NetShareEnum reports them (STYPE_DISKTREE is 0).
	/// </summary>
	public enum ShareType
	{
		FileSystem = 0
	}

	/// <summary>
	/// One share of this machine: its name, type and local path.
	/// </summary>
	public class Share
	{
		private string netName;
		private ShareType shareType;
		private string path;

		public Share(string netName, ShareType shareType, string path)
		{
			this.netName = netName;
			this.shareType = shareType;
			this.path = path;
		}

		public ShareType ShareType
		{
			get { return shareType; }
		}

		public string Path
		{
			get { return path; }
		}

		/// <summary>
		/// The share's UNC name, \\machine\share.
		/// </summary>
		public override string ToString()
		{
			return @"\\" + Environment.MachineName + @"\" + netName;
		}
	}

	/// <summary>
	/// The shares of this machine, listed through netapi32's NetShareEnum at level 2, which gives
	/// each share's local path.
	/// </summary>
	public class ShareCollection : List<Share>
	{
		const int NERR_Success = 0;
		const int ERROR_MORE_DATA = 234;
		const int MAX_PREFERRED_LENGTH = -1;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SHARE_INFO_2
		{
			public string shi2_netname;
			public uint shi2_type;
			public string shi2_remark;
			public uint shi2_permissions;
			public uint shi2_max_uses;
			public uint shi2_current_uses;
			public string shi2_path;
			public string shi2_passwd;
		}

		[DllImport("netapi32", CharSet = CharSet.Unicode)]
		private static extern int NetShareEnum(string servername, int level, out IntPtr bufptr,
			int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

		[DllImport("netapi32")]
		private static extern int NetApiBufferFree(IntPtr buffer);

		/// <summary>
		/// This machine's shares, or null when they cannot be listed.
		/// </summary>
		public static ShareCollection LocalShares
		{
			get
			{
				IntPtr buffer;
				int entriesRead, totalEntries, resumeHandle = 0;
				try
				{
					int result = NetShareEnum(null, 2, out buffer, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, ref resumeHandle);
					if (result != NERR_Success && result != ERROR_MORE_DATA)
						return null;
				}
				catch (Exception e)
				{
					Console.WriteLine(e.ToString());
					return null;
				}

				ShareCollection shares = new ShareCollection();
				int size = Marshal.SizeOf(typeof(SHARE_INFO_2));
				for (int i = 0; i < entriesRead; i++)
				{
					SHARE_INFO_2 info = (SHARE_INFO_2)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(SHARE_INFO_2));
					shares.Add(new Share(info.shi2_netname, (ShareType)info.shi2_type, info.shi2_path));
				}
				NetApiBufferFree(buffer);
				return shares;
			}
		}
	}
}
