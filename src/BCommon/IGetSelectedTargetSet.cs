/*
 * Contract for objects that return their current selection as a TargetSet.
 */
namespace MelvaVex.BCommon
{
	public interface IGetSelectedTargetSet
    {
		TargetSet GetSelection();
    }
}
