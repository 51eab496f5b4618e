/*
 * Property bags that carry extra per-string data for several formats. Each records an address (int
 * for Bishop, long for the others), a maximum length and an Operation value. Some also carry a
 * message ID, an ain type or a master node name. They hold no behavior: callers fill and read the
 * properties.
 */
using WindowsFormsApplication1.Archive.AliceSoft;

namespace WindowsFormsApplication1
{
	/// <summary>
	/// Bishop扩展信息
	/// </summary>
	class BishopExtra
	{
		public int Address { get; set; }
		public int MaxLength { get; set; }
		public int Operation { get; set; }
	}

	/// <summary>
	/// kaguya文本扩展信息
	/// </summary>
	class KaguyaExtra
	{
		public long Address { get; set; }
		public int MaxLength { get; set; }
		public int Operation { get; set; }
	}

	/// <summary>
	/// kaguya TBL类型字符串扩展信息
	/// </summary>
	class KaguyaTblStrExtra
	{
		public long Address { get; set; }
		public int MaxLength { get; set; }
		public int MessageID { get; set; }
		public int Operation { get; set; }
	}

	/// <summary>
	/// AliceSoft Ain字符串扩展信息
	/// </summary>
	class AliceSoftAinStrExtra
	{
		public long Address { get; set; }
		public int MaxLength { get; set; }
		public ArcAin.AinType type { get; set; }
		public int Operation { get; set; }
	}

	class AliceSoftExExtra
	{
		public long Address { get; set; }
		public int MaxLength { get; set; }
		public string MasterNode { get; set; }
		public int Operation { get; set; }
	}
}
