
/*
 * Contract for controls that store and return their containing object, which is typed only as
 * object.
 */
namespace MelvaVex.BCommon
{
	public interface IChildControl
	{
		void SetOwnerContainer(object owner);
		object GetOwnerContainer();
	}


}
