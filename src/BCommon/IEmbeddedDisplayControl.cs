/*
 * Contract for a display control that sits inside a parent container. It is placed by grid row,
 * column and span values and can be turned into a UserControl. Callers toggle its zoom, export,
 * grid/graph and toolbar features, and set or read its model and title. Its state can be saved and
 * restored either in full or in a reduced config form, both as BsonDocuments.
 */
using MelvaVex.Proxy;
using DJServer.BCommon;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex.BCommon
{
	public interface IEmbeddedDisplayControl
	{ 
		/// <summary>
		/// IndexInParent and the ExternalGrid row, column and span properties carry the control's
		/// position within its parent's grid.
		/// </summary>
		int IndexInParent { get; set; }
		void PaletteUpdating();
		int ExternalGridColumn { get; set; }
		int ExternalGridRow { get; set; }
		UserControl AsUserControl { get;  }
		int ExternalGridColumnSpan { get; set; }
		int ExternalGridRowSpan { get; set; }

		void SetOwnerContainer(object owner);
		string GetTitle();
		void SetTitleAndDescriptionTip(string name,string description);
		string ReturnAndHideTitlet();
		void EnableZoom(bool v);
		void EnableExports(bool v);
		void EnableGridAndGraph(bool v);
		void HideMicroTooolBar(bool v, bool inDash);
		void MakeTitleReadOnly(bool v);
		DataTableModel GetModel();
		/// <summary>
		/// GetSerializedState and SetSerializedState form the full save and restore pair.
		/// SerializeReducedConfig and DeserializeReducedConfig are the separate reduced pair.
		/// </summary>
		BsonDocument GetSerializedState();
		void SetSerializedState(BsonDocument controlState);
		void Reset();
		void DeserializeReducedConfig(BsonDocument asBsonDocument);
		BsonDocument SerializeReducedConfig();
		/// <summary>
		/// Two overloads: the model can be set with or without an accompanying report BsonDocument.
		/// </summary>
		void SetModel(DataTableModel model, BsonDocument report);
		void SetModel(DataTableModel model);
		void SetPreferredChart(string v);
		void RemoveGraphOptions();
		void SetAsUnconnectedGrid();
		void ShowAsNotCalculated();
		void SetGridGraphVisibility();
		void RemoveUnusedControls();
		void DisableGridSort();
		void AdoptStyle(ref DashBoardExControl.FormStyling styling);
	}
}
