/*
 * Contract for applying a TargetSet filter and for clearing it.
 */
namespace MelvaVex.BCommon
{
	internal interface ISupportsSecondaryFilter
	{
		/// <summary>
		/// doCalculate defaults to true, so callers that leave it out also ask for a recalculation.
		/// </summary>
		void SetFilter(TargetSet ts, bool doCalculate = true);
		void ClearFilter();
	}
}
