/*
 * Declares CompleteFunction, a void callback that takes one ABase argument.
 */
using DJServer.BCommon;

namespace MelvaVex.Proxy
{
	public delegate void CompleteFunction(ABase call);
}
