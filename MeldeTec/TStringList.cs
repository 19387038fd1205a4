using System.IO;
using System.Text;
using System.Collections;

namespace MeldeTec
{
	/// <summary>
	/// Summary description for TStringList.
	/// </summary>
	public class TStringList : ArrayList
	{
		private bool m_Dirty;

		public void Dirty()
		{
			m_Dirty = true;
		}

		public void SaveToFile(string fn)
		{
			// Writes only after Dirty() or the load of a missing file; Add and other list edits leave
			// the flag unset, so callers must call Dirty() or nothing is saved.
			if (m_Dirty)
			{
				using (StreamWriter sw = new StreamWriter(fn,false,Encoding.UTF8))
				{
					for (int i=0; i!=this.Count; i++)
					{
						sw.WriteLine(this[i]);
					}
				}
				m_Dirty = false;
			}
		}

		public void LoadFromFile(string fn)
		{
			m_Dirty = false;
			this.Clear();
			if(File.Exists(fn))
			{
				try
				{
					using (StreamReader reader = new StreamReader(fn,Encoding.UTF8))
					{
						while (reader.Peek()>=0)
						{
							this.Add(reader.ReadLine());
						}
					}
				}
				catch
				{
					// A read error leaves the list empty and clean and reaches the caller, so that
					// no save overwrites the file with part of it.
					this.Clear();
					throw;
				}
			}
			else
			{
				// A missing file marks the list dirty, so the next SaveToFile creates it.
				m_Dirty = true;
			}
		}
	}
}
