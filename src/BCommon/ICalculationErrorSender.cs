/*
 * Lets an error sender be given the IAcceptsCalculationErrors object it reports errors to.
 */
namespace MelvaVex.BCommon
{
	public interface ICalculationErrorSender
	{
		void SetParent(IAcceptsCalculationErrors acceptsCalculationErrors);
	}
}
