using DalraDor.Utility;

namespace DalraDor.Script
{
	public partial class LabelBlocks
	{
		// バイナリにエンコード
		protected bool BinaryStore(BinaryBuffer buffer)
		{
			// One entry holding every line of result, in the layout BinaryLoad reads.
			buffer.Write(1);
			buffer.WriteLength(result.Count);
			foreach (var text in result)
			{
				buffer.Write(text);
			}

			return true;
		}
	}
}
