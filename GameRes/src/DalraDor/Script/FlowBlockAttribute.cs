/*
 * Carries no data; LabelBlocks.Block keeps one as an optional attribute.
 */
namespace DalraDor.Script
{
	public class FlowBlockAttribute
	{
		public FlowBlockAttribute()
		{
		}
	}
}
