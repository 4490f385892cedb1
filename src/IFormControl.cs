/*
 * Contract for a form control hosted either in a Window or in a TabItemTool. It handles palette
 * updates, closing, mouse moves and redraws, and reads or writes its title and description. It
 * also gives its data set as text, optional help text, minimum size and property panel.
 */
using MelvaVex.CustomControls;
using System.Windows;
using System.Windows.Input;

namespace MelvaVex
{
	public interface IFormControl
	{
		void PaletteUpdating();
		/// <summary>
		/// The two overloads let the same control be owned by either host type.
		/// </summary>
		void IFCSetOwner(Window w);
		void IFCSetOwner(TabItemTool t);
		void IFCWindowClosing();
		void IFCMouseMove(object sender, MouseEventArgs e);
		void IFCRedrawControl();
		void IFCSetTitle(string result);
		string IFCGetTitle();
		string IFCGetDescription();
		void IFCSetDescription(string d);
		string IFCGetDatasetAsText();
		bool AnswersWhatsThis();
		string WhatsThis();
		int GetMinWidth();
		int GetMinHeight();
		PropPanelBase GetPropertyPanel();
	}
}
