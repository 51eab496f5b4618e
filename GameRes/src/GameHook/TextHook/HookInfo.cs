namespace GameHook.TextHook
	{
	/// <summary>
	/// What a text hook reports to TextEventHandler.
	/// </summary>
	public class HookInfo
		{
		}
	}
