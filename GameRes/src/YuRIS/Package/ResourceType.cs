/*
 * Resource type codes starting with Default, then formats such as BMP, PNG and OGG.
 */
namespace YuRIS.Package
	{
	public enum ResourceType
		{
		Default,
		BMP,
		PNG,
		JPG,
		GIF,
		WAV,
		OGG,
		PSD,
		YCG,
		PSB
		}
	}
