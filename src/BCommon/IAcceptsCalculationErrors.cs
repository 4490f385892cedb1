/*
 * Contract for objects that receive a list of error strings together with the object that sent
 * them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex.BCommon
{
	public interface IAcceptsCalculationErrors
	{
		void AcceptErrors(object sender, List<string> errors);
		
	}
}
