/*
 * A WPF user control that holds a rich text box and moves its content in and out as RTF bytes
 * through SetText and GetText. It also implements the dashboard display-control, Excel-worksheet
 * and data-table-renderer interfaces, and most of their members forward to internal methods of the
 * same name. SetModel and ProcessCommmand share the model, report, displayMode, horizontal and
 * preferredChart fields, and WriteState stores a config document under a key chosen by a global
 * flag. ASegColorConverter is a multi-value converter that gives a tinted brush to grid cells
 * whose leading columns hold "1".
 */
using BCommon;
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Bson;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;


namespace MelvaVex.CustomControls
{
	public partial class DataEmbeddedTextControl :UserControl, IEmbeddedDisplayControl, ISupportsExcelWorksheet, IDataTableModelRenderer
	{
		private Style style = new Style();
		public string preferredChart = "";

		/// <summary>
		/// Key that WriteState uses for the config document when UISystem.USING_NEW_CONTROL_STATE
		/// is false.
		/// </summary>
		private static readonly string JSONID = "dataEmbeddedTextControl001";
		private bool isSelectable = true;
		private Mutex mtx = new Mutex();
		private Action<string> controlsCallback;
		private bool horizontal = true;
		/// <summary>
		/// Holds a DASHBOARD_VIEW_MODES value cast to int. It starts as GRID_VIEW, and every
		/// SetModel call switches it to GRAPH_VIEW.
		/// </summary>
		private int displayMode = (int)DASHBOARD_VIEW_MODES.GRID_VIEW;
		private Visibility funnelVisible;
		private DataGridLength cwstart;
		DataTableModel model;
		BsonDocument report;
		internal int externalGridRow;
		internal int externalGridColumn;
		internal int externalGridRowSpan;
		internal int externalGridColumnSpan;
		private object ownerContainer;

		/// <summary>
		/// Replaces both model and report on each call. The interface SetModel overloads,
		/// SetDataTableModel and PaletteUpdating all come here, so a one-argument call resets
		/// report to null.
		/// </summary>
		public void SetModel(DataTableModel _model,BsonDocument _report=null)
		{
			model= _model;
			report = _report;
			displayMode = (int)(DASHBOARD_VIEW_MODES.GRAPH_VIEW);
			SetGridGraphVisibility();
		}

		internal void HideLeftTools()
		{
		}

		private void SetData(System.Data.DataTable dt, BsonDocument report)
		{
		}

		internal void SetSelectable(bool v)
		{
			isSelectable = v;
		}

		internal void SetButtonVisibility(string v, Visibility visibility)
		{
		}

		internal void SetButtonEnabled(string v, bool state)
		{
		}

		/// <summary>
		/// Both arguments are ignored here: the call only makes the text box read-only, and
		/// SetReadOnly(false) can undo that.
		/// </summary>
		internal void HideMicroTooolBar(bool doit, bool inDash)
		{
			rtxtBox.IsReadOnly = true;
		}

		/// <summary>
		/// InitializeComponent must run first so that rtxtBox and the other XAML parts exist before
		/// UISystem.Style walks the control. The white background lasts until AdoptStyle replaces
		/// it.
		/// </summary>
		public DataEmbeddedTextControl( )
		{
			InitializeComponent();
			UISystem.Style(this);
			Background = new SolidColorBrush(Colors.White);
			
			
			SetGridGraphVisibility();
		}

		public void SetControlsCallback(Action<string> _callback)
		{
			this.controlsCallback = _callback;
		}

		private bool SettingData = false;

		/// <summary>
		/// Only a Label with a Tag sends a command, and the Tag's string is the command name. Any
		/// other sender, or an untagged label, is ignored.
		/// </summary>
		void Controls_Click(object sender, MouseButtonEventArgs e)
		{
			Label L = sender as Label;
			if(L != null && L.Tag != null)
			{
				string command = L.Tag.ToString();
				
				ProcessCommmand(command);
				
			}
		}

		/// <summary>
		/// The view commands update displayMode or horizontal and then reapply visibility. Help,
		/// ContentSave and ExportToExcel are passed to controlsCallback, so SetControlsCallback
		/// must have been called first. Unknown commands do nothing.
		/// </summary>
		public void ProcessCommmand(string command)
		{
			switch(command)
			{
				case "grid":
					displayMode = (int)(DASHBOARD_VIEW_MODES.GRID_VIEW);
					SetGridGraphVisibility();
					break;
				case "ChartBar":
					displayMode = (int)(DASHBOARD_VIEW_MODES.GRAPH_VIEW);
					SetGridGraphVisibility();
					break;
				case "AllInclusive":
					displayMode = (int)(DASHBOARD_VIEW_MODES.FULL_VIEW);
					SetGridGraphVisibility();
					break;
				case "Rotate":
					// Each Rotate flips the orientation, so two Rotates in a row return to the
					// starting state.
					horizontal = !horizontal;
					SetGridGraphVisibility();
					break;
				case "Help":
				case "ContentSave":
				case "ExportToExcel":
					controlsCallback(command);
					break;
					
			}
		}

		void ClearSelections()
		{
		}

		internal void SetGraphMode(string p)
		{
			preferredChart = p;
		}
		internal string GetGraphMode()
		{
			return preferredChart;
		}

		internal void EnableZoom(bool v)
		{
		}
		internal void EnableExports(bool v)
		{
		}


		public bool noPointGeometry = false;
		public bool noLegend = false;
		public bool inDashboard = false;

		private bool ChangeChartType(string command)
		{
			preferredChart = command;

			return true;
		}

		internal void ClearCharts()
		{
		}

		internal void SetLimitedMode()
		{
		}

		internal void SetAsUnconnectedGrid()
		{

		}

		internal DataTableModel GetModel()
		{
			return model;
		}
		internal void SetTitleAndDescriptionTip(string txt, string description)
		{

		}

		internal BsonDocument SerializeReducedConfig()
		{
			return new BsonDocument();
		}

		/// <summary>
		/// A null parent leaves nothing written. The key depends on a global flag, so whatever
		/// reads the state back must use the same flag setting.
		/// </summary>
		public void WriteState(ref BsonDocument parent)
		{
			if(parent != null)
			{
				BsonDocument rv = SerializeReducedConfig();
				if(UISystem.USING_NEW_CONTROL_STATE)
				{
					parent[UISystem.CONTROL_STATE_KEY] = rv;
				}
				else
				{
					parent[JSONID] = rv;
				}
			}
		}

		void IEmbeddedDisplayControl.MakeTitleReadOnly(bool doit)
		{
		}

        string IEmbeddedDisplayControl.ReturnAndHideTitlet()
        {
            return "Text Box";
        }

		internal void RemoveGraphOptions()
		{
		}

		internal void DeserializeReducedConfig(BsonDocument doc)
		{
		}



		void Position(UIElement e, int row, int column, int rowSpan, int columnSpan)
		{
			Grid.SetRow(e, row);
			Grid.SetRowSpan(e, rowSpan);
			Grid.SetColumn(e, column);
			Grid.SetColumnSpan(e, columnSpan);
		}
		void SetGridGraphVisibility()
		{
		}

		internal void SetDisplayMode(int v)
		{
			displayMode = v;
		}

		/// <summary>
		/// Acts only when the report has a "def" entry that is itself a document. Any other shape
		/// is skipped without error.
		/// </summary>
		internal void SetControlStateFromSerializedReport(BsonDocument report)
		{
			if(report != null)
			{
				if((report).Contains("def") && (report)["def"].IsBsonDocument)
				{
					DeserializeState((report)["def"].AsBsonDocument);
				}
			}
		}

		public BsonDocument GetSerializedState()
		{
			return SerializeReducedConfig();
		}
		/// <summary>
		/// The contents of state are not read here. Any non-null document only triggers a
		/// visibility refresh.
		/// </summary>
		public  void SetSerializedState(BsonDocument state)
		{
			if(state != null)
			{
				SetGridGraphVisibility();

			}
		}

		/// <summary>
		/// A "control" subdocument takes precedence. The showGraph flag is checked only when that
		/// subdocument is absent, and it sets displayMode without refreshing the view.
		/// </summary>
		public void DeserializeState(BsonDocument parent)
		{
			if(parent != null)
			{
				if((parent).Contains("control") && (parent)["control"].IsBsonDocument)
				{
					DeserializeReducedConfig((parent)["control"].AsBsonDocument);
				}
				else if((BMongoTools.GetBooleanOrFalse(parent, "showGraph")))
				{
					displayMode = (int)(DASHBOARD_VIEW_MODES.GRAPH_VIEW);
				}
			}
		}

		internal void ShowAsNotCalculated()
		{
		}

		internal bool ShowAsFailed(Proxy.ABase call)
		{
			return false;
		}

		internal bool ShowAsFailed(string err)
		{
			return false;
		}

		internal void EnableGridAndGraph(bool v)
		{
		}

		/// <summary>
		/// The box is first given a fresh empty document. An empty array, null data or an RTF load
		/// error therefore leaves an empty box, since the catch swallows every exception.
		/// </summary>
		internal void SetText(byte[] data)
		{
			FlowDocument doc = new FlowDocument();
			try
			{
				
			
				rtxtBox.Document = doc;
			if(data.Length > 0)
			{
				TextRange range;
				using(MemoryStream mstream = new MemoryStream(data))
				{
					// The range spans the whole new document, so the loaded RTF replaces its
					// content.
					range = new TextRange(rtxtBox.Document.ContentStart,rtxtBox.Document.ContentEnd);
					range.Load(mstream, DataFormats.Rtf);
					mstream.Close();
				}
			}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Saves the entire document as RTF, producing bytes that SetText can load back.
		/// </summary>
		internal byte[] GetText()
		{
			TextRange range = new TextRange(rtxtBox.Document.ContentStart, rtxtBox.Document.ContentEnd);
			byte[] rv;
	
				MemoryStream mstream2 = new MemoryStream();
			
				range.Save(mstream2, DataFormats.Rtf);
				rv = mstream2.ToArray();
			mstream2.Close();
			return rv;

		}

		internal System.Data.DataTable GetAsExcelDataTable()
		{
			return null;
		}
		internal System.Data.DataTable GetAsStandardDataTable()
		{
			return null;
		}


		void IEmbeddedDisplayControl.RemoveUnusedControls()
		{
		}

		void IEmbeddedDisplayControl.DisableGridSort()
		{
		}


		string IEmbeddedDisplayControl.GetTitle()
		{
			return "";
		}

		void IEmbeddedDisplayControl.SetTitleAndDescriptionTip(string name,string description)
		{
			SetTitleAndDescriptionTip(name, description);
		}

		int IEmbeddedDisplayControl.ExternalGridColumn { get => this.externalGridColumn; set => this.externalGridColumn = value; }
        int IEmbeddedDisplayControl.ExternalGridRow { get => this.externalGridRow; set => this.externalGridRow= value; }

        UserControl IEmbeddedDisplayControl.AsUserControl { get => this; }
        int IEmbeddedDisplayControl.ExternalGridColumnSpan { get => this.externalGridColumnSpan; set => this.externalGridColumnSpan=value ; }
        int IEmbeddedDisplayControl.ExternalGridRowSpan { get => this.externalGridRowSpan; set => this.externalGridRowSpan= value ; }

        void IEmbeddedDisplayControl.EnableZoom(bool v)
        {
			EnableZoom(v);
        }

        void IEmbeddedDisplayControl.EnableExports(bool v)
        {
			EnableExports(v);
        }

        void IEmbeddedDisplayControl.EnableGridAndGraph(bool v)
        {
			EnableGridAndGraph(v);
        }
 
        void IEmbeddedDisplayControl.HideMicroTooolBar(bool v, bool inDash)
        {
			inDashboard= inDash;
			HideMicroTooolBar(v,inDash);
        }

        DataTableModel IEmbeddedDisplayControl.GetModel()
        {
			return GetModel();
        }

        BsonDocument IEmbeddedDisplayControl.GetSerializedState()
        {
			return GetSerializedState();
        }

        void IEmbeddedDisplayControl.SetSerializedState(BsonDocument state)
        {
			SetSerializedState(state);
        }

        void IEmbeddedDisplayControl.Reset()
        {
        }

        void IEmbeddedDisplayControl.DeserializeReducedConfig(BsonDocument asBsonDocument)
        {
			DeserializeReducedConfig(asBsonDocument);
        }

        BsonDocument IEmbeddedDisplayControl.SerializeReducedConfig()
        {
			return SerializeReducedConfig();
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model)
        {
			SetModel(model,null);
        }

        void IEmbeddedDisplayControl.SetModel(DataTableModel model,BsonDocument report)
        {
			SetModel(model, report);
        }

        void IEmbeddedDisplayControl.SetPreferredChart(string v)
        {
			this.preferredChart = v;
        }

        void IEmbeddedDisplayControl.RemoveGraphOptions()
        {
			this.RemoveGraphOptions();
        }

        void IEmbeddedDisplayControl.SetAsUnconnectedGrid()
        {
			this.SetAsUnconnectedGrid();
        }

        void IEmbeddedDisplayControl.ShowAsNotCalculated()
        {
			this.ShowAsNotCalculated();
        }

		/// <summary>
		/// Worksheet rows are 1-based, so startRow is raised to at least 1; for example, startRow 0
		/// writes from row 1. With no model, only the column widths are adjusted.
		/// </summary>
		void ISupportsExcelWorksheet.CreateAsWorkSheet(ClosedXML.Excel.XLWorkbook wb,int idx, string fname,int startRow)
		{
			bool nNew = false;
			var wc = BTools.GetOrMakeWorksheet(wb, idx, fname, ref nNew);
			int i = Math.Max(startRow, 1);
			if (model != null)
			{
				BTools.WriteDataModelToWorksheet(wc, i,1,model);
			}

			wc.Columns().AdjustToContents();
		}

        void IDataTableModelRenderer.SetDataTableModel(DataTableModel dtm)
        {
			SetModel(dtm);
        }

        /// <summary>
        /// The state is applied first and then the text box is made read-only, so a renderer always
        /// shows read-only text.
        /// </summary>
        void IDataTableModelRenderer.SetState(BsonDocument displayControlState)
        {
            SetSerializedState(displayControlState);
			HideMicroTooolBar(true, false);
        }

        void IDataTableModelRenderer.SetTitle(string title)
        {
            SetTitleAndDescriptionTip(title,"");
        }


        void IEmbeddedDisplayControl.SetGridGraphVisibility()
        {
			SetGridGraphVisibility();
        }

		/// <summary>
		/// Passing the current model back through SetModel redraws it. As a side effect it also
		/// resets displayMode to graph and clears report.
		/// </summary>
		void IEmbeddedDisplayControl.PaletteUpdating()
		{
			if(model != null)
			{
				SetModel(model);
			}
		}

		internal void SetReadOnly(bool v)
		{
			rtxtBox.IsReadOnly = v;
		}

		/// <summary>
		/// A null styling is ignored. Otherwise the same brush is set on both the control and the
		/// text box, so they match.
		/// </summary>
		void IEmbeddedDisplayControl.AdoptStyle(ref DashBoardExControl.FormStyling styling)
		{
			if(styling != null)
			{
				this.Background = styling.background;
				rtxtBox.Background = styling.background;
			}
		}

		/// <summary>
		/// Stays -1 until the owner assigns a position through IndexInParent.
		/// </summary>
		int indexInParent = -1;
		int IEmbeddedDisplayControl.IndexInParent {get => this.indexInParent; set => this.indexInParent = value; }

		void IEmbeddedDisplayControl.SetOwnerContainer(object owner)
		{
			ownerContainer = owner;
		}
	}

	public class ASegColorConverter: IMultiValueConverter
	{
		private SolidColorBrush thematicColor = new SolidColorBrush(Colors.LightGray);
		private bool enabled = true;
		/// <summary>
		/// Starts at 0, so no cell is tinted until SetThematicColumns is called.
		/// </summary>
		private int thematicColumns;

		/// <summary>
		/// Only values[0] is used. It returns the tint when that value is a GridViewCell whose
		/// column DisplayIndex n is below thematicColumns and the row's ItemArray[n] prints as "1".
		/// For example, with thematicColumns 2, a cell at index 1 holding 1 is tinted, while index
		/// 2 is not. Every other case, including any exception, returns UnsetValue so the binding
		/// falls back.
		/// </summary>
		object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if(enabled)
			{
				try
				{
					if(values[0] is GridViewCell)
					{
						int n;
						GridViewCell G = (values[0] as GridViewCell);

						if(G != null && G.Column != null)
						{
							n = G.Column.DisplayIndex;
							// The display index is used to index the row's ItemArray, so
							// reordering columns on screen changes which data item is tested.
							if((G.DataContext is System.Data.DataRowView) && (n < thematicColumns) && (G.DataContext as System.Data.DataRowView).Row.ItemArray[n].ToString() == "1")
							{
								return thematicColor;
							}
						}
					}
				}
				catch
				{
				}

			}
			return System.Windows.DependencyProperty.UnsetValue;
		}

		/// <summary>
		/// A one-way converter: converting back always throws.
		/// </summary>
		object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}


		internal void Enabled(bool thematics)
		{
			enabled = thematics;
		}

		/// <summary>
		/// The opacity is set on the brush object passed in, so the caller's instance becomes 60%
		/// opaque as well. A frozen brush would throw here.
		/// </summary>
		internal void SetColor(SolidColorBrush solidColorBrush)
		{
			thematicColor = solidColorBrush;
			thematicColor.Opacity = 0.6;
		}

		internal void SetThematicColumns(int value)
		{
			this.thematicColumns = value;
		}

	}
}
