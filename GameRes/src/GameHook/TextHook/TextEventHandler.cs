/*
 * Event handler signature that passes a HookInfo object to subscribers.
 */
namespace GameHook.TextHook
	{
	public delegate void TextEventHandler(object sender, HookInfo e);
	}
