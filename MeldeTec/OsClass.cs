/*
 * Classifies the running Windows version from a version number that is read once and shared by
 * every property.
 */
using System;

namespace MeldeTec
{
	/// <summary>
	/// Summary description for OsClass.
	/// </summary>
	public static class OsClass
	{
		public static bool IsWIN7
		{
			get
			{
				return (m_ver.Major == 6 && m_ver.Minor == 1);
			}
		}
		
		public static bool IsWIN8
		{
			get
			{
				// Any major version above 6, for example 10.0, also counts here.
				return (
					(m_ver.Major == 6 && m_ver.Minor > 1)
					||
					(m_ver.Major > 6)
					);
			}
		}

		public static bool IsXP
		{
			get
			{
				return (m_ver.Major == 5 && m_ver.Minor == 1);
			}

		}

		/// <summary>
		/// Read once when the class is first used, so all properties compare against the same
		/// snapshot.
		/// </summary>
		private static Version m_ver = Environment.OSVersion.Version;
	}
}
