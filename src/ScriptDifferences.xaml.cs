/*
 * Shows two BSON documents side by side as pretty-printed text. The original goes in one syntax
 * editor and the changed version in the other, so they can be compared by eye.
 */
using System.Windows;
using BCommon;
using MongoDB.Bson;

namespace MelvaVex
{
	public partial class ScriptDifferences : Window
	{
		public ScriptDifferences(BsonDocument originaldoc, BsonDocument changeddoc)
		{
			InitializeComponent();
			LoadText(BTools.PrettyPrint(originaldoc.ToString()), BTools.PrettyPrint(changeddoc.ToString()));
		}

		private void LoadText(string x, string y)
		{
			txtJsonOriginal.Document = new Telerik.Windows.SyntaxEditor.Core.Text.TextDocument(x);
			txtJson.Document = new Telerik.Windows.SyntaxEditor.Core.Text.TextDocument(y);
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
