/*
 * Holds one device model's description, set once through the constructor. The exception is
 * FullName, which stays null until SetFullName assigns it. CanSelect and Model are public fields
 * and can be changed directly. ClassName and TypeName turn the class and type enum values into
 * display strings.
 */
using System.Drawing;

namespace MeldeTec
{
	/// <summary>
	/// Summary description for ModelInfo.
	/// </summary>
	public class ModelInfo
	{
		private string m_name;
		private string m_FullName;
		private string m_DisplayName;
		private uint m_PrintWidth;
		private devType m_type;
		private devClass m_class;
		private Image m_Image;
		public bool CanSelect;
		public DeviceModel Model;

		public Image Image
		{
			get
			{
				return m_Image;
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public string FullName
		{
			get
			{
				return m_FullName;
			}
		}

		public string DisplayName
		{
			get
			{
				return m_DisplayName;
			}
		}

		public uint PrintWidth
		{
			get
			{
				return m_PrintWidth;
			}
		}

		public devType DevType
		{
			get
			{
				return m_type;
			}
		}

		public devClass DevClass
		{
			get
			{
				return m_class;
			}
		}

		public string ClassName
		{
			get
			{
				string s = null;
				switch (m_class)
				{
					case devClass.PORTS:
						s = "PORTS";
						break;
					case devClass.BLUETOOTH:
						s = "BLUETOOTH";
						break;
					case devClass.USB:
						s = "USB";
						break;
					// Any devClass value other than the three listed maps to this.
					default:
						s = "UNKNOWN";
						break;
				}
				return s;
			}
		}

		public string TypeName
		{
			get
			{
				string s = null;
				switch(m_type)
				{
					case devType.Printer:
						s = "Printer";
						break;
					case devType.EScale:
						// Display text can differ from the enum member name; for example, Scanner
						// yields "BarCode Scanner".
						s = "E-Scale";
						break;
					case devType.Scanner:
						s = "BarCode Scanner";
						break;
					default:
						s = "Unknown Device";
						break;
				}
				return s;
			}
		}

		/// <summary>
		/// The parameter order differs from the field order. Because name and displayname are both
		/// strings, passing them swapped still compiles. FullName is not set here.
		/// </summary>
		public ModelInfo(bool sel,DeviceModel model,devType type,devClass cls,string name,string displayname,uint width,Image img)
		{
			m_type = type;
			m_class = cls;
			m_name = name;
			this.Model = model;
			m_DisplayName = displayname;
			this.CanSelect = sel;
			m_PrintWidth = width;
			m_Image = img;
		}

		/// <summary>
		/// The only way to set FullName; a later call replaces the earlier value.
		/// </summary>
		public void SetFullName(string name)
		{
			m_FullName = name;
		}
	}
}
