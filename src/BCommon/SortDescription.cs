/*
 * Declares SortCompleteFunction, a callback with no parameters and no return value; the file holds
 * no other code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DJServer.BCommon;
namespace MelvaVex.BCommon
{
	public delegate void SortCompleteFunction();
}
