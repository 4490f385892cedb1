/*
 * Contract for objects that fill or update a WPF StackPanel they are handed.
 */
using System.Windows.Controls;

namespace MelvaVex.BCommon
{
	public interface IPropertyPanel
	{
		void UpdatePanel(StackPanel panel);
	}
}
