/*
 * Contract for reacting to a help-link action and to the mouse entering or leaving it, each given
 * a string.
 */
namespace MelvaVex.BCommon
{
	internal interface IActionsHelpLink
	{
		void ActionHelpLink(string loc);
		void ActionHelpLink_MouseEnter(string v);
		void ActionHelpLink_MouseLeave(string v);
	}
}
