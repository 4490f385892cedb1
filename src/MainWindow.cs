/*
 * Manages the main window's two tab strips, opens controls as tabs or separate windows, builds the
 * tree context menus, and handles several of those menu commands. Each strip is a bar of
 * TabItemTool headers (tabBarL, tabBarR) paired by index with the children of a panel (tabL,
 * tabR), so every add, remove and lookup must keep the header at index N matched to panel child N.
 * The shared fields leftSelectedTab and rightSelectedTab hold the header a close or rename acts
 * on, and droppedOnLeft decides which strip a new tab joins. In horizontal layout (verticalSplit
 * false) the right strip is hidden whenever it is empty, and the left strip then spans the whole
 * area. The aggregate handlers read the selected tree item from mnuSourceSelectorControl, ask for
 * a name, and submit the build through API while tracking it as a Job.
 */
using MelvaVex.BCommon;
using MelvaVex.CustomControls;
using MelvaVex.Proxy;
using MaterialDesignThemes.Wpf;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using WinForms = System.Windows.Forms;

#pragma warning disable SYSLIB0001 // Type or member is obsolete

namespace MelvaVex
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Looks up the table and then the field in the loaded database; only when both are found
		/// does it fill the property window and record the field, and any failed lookup falls
		/// through to clearing the property window.
		/// </summary>
		static internal void ShowProperty(string table, string field)
		{
			if (main != null && UIStructure.database != null)
			{
				RTable rtable = UIStructure.database.FindTable(table);
				if (rtable != null)
				{
					RField rfield = rtable.FindField(field);
					if (rfield != null)
					{
						main.propertyWindow.Set(rfield);
						main.SetPropertyField(rfield);
						return;
					}
				}
			}
			main.propertyWindow.Clear();
		}

		/// <summary>
		/// Moves the selected left tab to the right strip. It needs at least two left tabs, so the
		/// left side never empties.
		/// </summary>
		private void SplitLeftTab(object sender, RoutedEventArgs e)
		{
			if (leftSelectedTab != null && tabL.Children.Count > 1)
            {
				// move left tab to the right side.
				int index = FindLeftSelectedIndex(leftSelectedTab);
				// The element and label are captured first because CloseLeftTab removes both the
				// header and the panel child at this index.
				UIElement inset = tabL.Children[index];
				string labelText = (tabBarL.Items[index] as TabItemTool).GetLabel();

				// A null sender makes CloseLeftTab act on leftSelectedTab, which also runs
				// RightHandPanel.Closing and selects a neighbouring left tab.
				CloseLeftTab(null, null);
				leftSelectedTab = null;

				try
				{
					// The new header is wired to the right-side handlers, so later closes, drags
					// and context menus act on the right strip.
					TabItemTool ti = new TabItemTool(inset as IFormControl);
					ti.SetCloseCallback(CloseRightTab);
					ti.MouseDown += RightTab_MouseDown;
					ti.DragOver += RightTab_DragOver;
					ti.PreviewMouseRightButtonDown += RightTabPreviewMouseRightButtonDown;

					ti.SetLabel(labelText);
					tabBarR.Items.Add(ti);

					IFormControl i = inset as IFormControl;
					if (i != null)
						i.IFCSetOwner(ti);
				}
				catch
				{ }

				// When the right side is hidden in horizontal layout, the grid is reflowed so that
				// each side gets its own column. The last Position argument drops from 2 to 1, and
				// CloseRightTab restores it to 2 when the right side empties again.
				if (tabRBorder.Visibility == Visibility.Hidden && !verticalSplit)
				{
					Position(tabBarL, 0, 0, 1, 1);
					Position(tabLborder, 1, 0, 2, 1);
					Position(tabBarR, 0, 1, 1, 1);
					Position(tabRBorder, 1, 1, 2, 1);
				}
				

				// The element is added to tabR in a dispatcher callback, so it runs after this
				// handler has returned.
				Task.Factory.StartNew(() =>
				{
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						tabR.Children.Add(inset);
						// The header was appended to the end of tabBarR above, so the new last
						// panel index is also the new header's index.
						SelectRightTab(tabR.Children.Count - 1);
						if (inset is IFormControl)
							(inset as IFormControl).IFCRedrawControl();

						tabBarR.Visibility = Visibility.Visible;
						tabRBorder.Visibility = Visibility.Visible;
					}));
				});
			}
		}


		/// <summary>
		/// A TabItemTool sender, matched by exact type, replaces the remembered selection;
		/// otherwise leftSelectedTab is closed. An index of -1 (null or unknown header) means
		/// nothing is closed.
		/// </summary>
		private void CloseLeftTab(object sender, RoutedEventArgs e)
		{
			if (sender != null)
				if (sender.GetType() == typeof(TabItemTool))
					leftSelectedTab = (TabItemTool)sender;
			int index = FindLeftSelectedIndex(leftSelectedTab);
			if (index != -1)
			{
				RightHandPanel.Closing(tabBarL.Items[index]);
				tabBarL.Items.RemoveAt(index);
				// The header and the panel child are removed at the same index so the bar and the
				// panel stay aligned.
				RemoveTab(tabL, index);
				if (tabBarL.Items.Count > 0)
				{
					// Selection moves to the previous tab. Closing index 3 selects 2, while
					// closing index 0 selects the new index 0.
					SelectLeftTab(Math.Max(0, index - 1));
				}
				else if (tabBarR.Items.Count == 0)
					ShowPropertiesOf(null);
				else
                {
					// The tab index is reused as a tabR child index, which depends on the bar and
					// the panel being aligned.
					for (int t = 0; t < tabBarR.Items.Count; t++)
                    {
						if ((tabBarR.Items[t] as TabItemTool).IsSelected())
						{
							ShowPropertiesOf(tabR.Children[t]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Renaming reuses the label's double-click handler on the targeted header; a TabItemTool
		/// sender takes precedence over the stored selection.
		/// </summary>
		private void LeftRenameTab(object sender, RoutedEventArgs e)
		{
			if (sender != null)
				if (sender.GetType() == typeof(TabItemTool))
					leftSelectedTab = (TabItemTool)sender;
			int index = FindLeftSelectedIndex(leftSelectedTab);
			if (index != -1)
				(tabBarL.Items[index] as TabItemTool).lbl_MouseDoubleClick(null, null);
		}

		private void RightRenameTab(object sender, RoutedEventArgs e)
		{
			if (sender != null)
				if (sender.GetType() == typeof(TabItemTool))
					rightSelectedTab = (TabItemTool)sender;
			int index = FindRightSelectedIndex(rightSelectedTab);
			if (index != -1)
				(tabBarR.Items[index] as TabItemTool).lbl_MouseDoubleClick(null, null);
		}

		/// <summary>
		/// Empties the left bar and the panel together, then shows properties for the selected
		/// right tab, if any.
		/// </summary>
		private void CloseAllLeftTab(object sender, RoutedEventArgs e)
		{
			tabBarL.Items.Clear();
			Clear(tabL);
			if (tabBarR.Items.Count == 0)
				ShowPropertiesOf(null);
			else
			{
				for (int t = 0; t < tabBarR.Items.Count; t++)
				{
					if ((tabBarR.Items[t] as TabItemTool).IsSelected())
					{
						ShowPropertiesOf(tabR.Children[t]);
					}
				}
			}
		}

		/// <summary>
		/// Empties the right strip. In horizontal layout it also hands the full width back to the
		/// left strip and sets droppedOnLeft, so new tabs open on the left. In vertical layout the
		/// right side stays visible.
		/// </summary>
		private void CloseAllRightTab(object sender, RoutedEventArgs e)
		{
			tabBarR.Items.Clear();
			Clear(tabR);
			if (!verticalSplit)
			{
				Position(tabBarL, 0, 0, 1, 2);
				Position(tabLborder, 1, 0, 2, 2);
				tabBarR.Visibility = Visibility.Hidden;
				tabRBorder.Visibility = Visibility.Hidden;
				droppedOnLeft = true;
			}
			if (tabBarL.Items.Count == 0)
				ShowPropertiesOf(null);
			else
			{
				for (int t = 0; t < tabBarL.Items.Count; t++)
				{
					if ((tabBarL.Items[t] as TabItemTool).IsSelected())
					{
						ShowPropertiesOf(tabL.Children[t]);
					}
				}
			}
		}

		/// <summary>
		/// Mirrors CloseLeftTab for the right strip. Closing its last tab collapses the right side
		/// just as CloseAllRightTab does.
		/// </summary>
		private void CloseRightTab(object sender, RoutedEventArgs e)
		{
			if (sender != null)
				if (sender.GetType() == typeof(TabItemTool))
					rightSelectedTab = (TabItemTool)sender;
			int index = FindRightSelectedIndex(rightSelectedTab);
			if (index != -1)
			{
				RightHandPanel.Closing(tabBarR.Items[index]);
				tabBarR.Items.RemoveAt(index);
				RemoveTab(tabR, index);
				if (tabBarR.Items.Count > 0)
				{
					SelectRightTab(Math.Max(0, index - 1));
				}
				else
				{
					if (!verticalSplit)
					{
						Position(tabBarL, 0, 0, 1, 2);
						Position(tabLborder, 1, 0, 2, 2);
						tabBarR.Visibility = Visibility.Hidden;
						tabRBorder.Visibility = Visibility.Hidden;
						droppedOnLeft = true;
					}
					if (tabBarL.Items.Count == 0)
						ShowPropertiesOf(null);
					else
					{
						for (int t = 0; t < tabBarL.Items.Count; t++)
						{
							if ((tabBarL.Items[t] as TabItemTool).IsSelected())
							{
								ShowPropertiesOf(tabL.Children[t]);
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Linear search by Equals, returning the header's position or -1 when the item is null or
		/// absent; callers treat -1 as "do nothing".
		/// </summary>
		private int FindLeftSelectedIndex(TabItemTool item)
		{
			for (int t = 0; t < tabBarL.Items.Count; t++)
			{
				if (tabBarL.Items[t].Equals(item))
					return t;
			}
			return -1;
		}
		private int FindRightSelectedIndex(TabItemTool item)
		{
			for (int t = 0; t < tabBarR.Items.Count; t++)
			{
				if (tabBarR.Items[t].Equals(item))
					return t;
			}
			return -1;
		}

		/// <summary>
		/// Chooses among three outcomes. In tab mode, with no forced window and no edit-in-place
		/// parent, the control becomes a tab on the side given by droppedOnLeft and the result is
		/// null. Otherwise the control opens in an AnyWindow, or in an EditInPlaceWindow when a
		/// parent is given. A null control returns null. The method is static and works through
		/// main, so main must already be set.
		/// </summary>
		static public Window OpenWindowOrTab(string title, IFormControl control, bool forceWindow = false, object editInPlaceParent = null, bool justClose = false)
		{
			if (control != null)
			{


				if (Login.TABMODE && (forceWindow == false) && editInPlaceParent == null)
				{
					TabItemTool ti = new TabItemTool(control);
					if (main.droppedOnLeft)
					{
						ti.SetCloseCallback(main.CloseLeftTab);
						ti.MouseDown += main.LeftTab_MouseDown;
						ti.DragOver += main.LeftTab_DragOver;
						ti.PreviewMouseRightButtonDown += main.LeftTabPreviewMouseRightButtonDown;

						ti.SetLabel(title);
						main.tabBarL.Items.Add(ti);
						// Only AnyControl instances opened on the left are sized to the panel's
						// current size before being shown.
						if (control is AnyControl)
						{
							(control as UserControl).Width = main.tabL.ActualWidth;
							(control as UserControl).Height = main.tabL.ActualHeight;
						}
						// The owner is set and a redraw requested before the control joins the
						// panel.
						IFormControl i = control;
						if (i != null)
						{
							i.IFCSetOwner(ti);
							i.IFCRedrawControl();
						}
						// If adding the control to the panel throws, the header added above is
						// removed so the bar and panel counts still match.
						try
						{
							main.tabL.Children.Add(control as UIElement);
							main.SelectLeftTab(main.tabL.Children.Count - 1);
						}
						catch
						{
							main.tabBarL.Items.Remove(ti);
						}
					}
					else
					{
						ti.SetCloseCallback(main.CloseRightTab);
						ti.MouseDown += main.RightTab_MouseDown;
						ti.DragOver += main.RightTab_DragOver;
						ti.PreviewMouseRightButtonDown += main.RightTabPreviewMouseRightButtonDown;

						ti.SetLabel(title);
						main.tabBarR.Items.Add(ti);
						IFormControl i = control;
						if (i != null)
						{
							i.IFCSetOwner(ti);
							i.IFCRedrawControl();
						}
						try
						{
							main.tabR.Children.Add(control as UIElement);
							main.SelectRightTab(main.tabR.Children.Count - 1);
						}
						catch
						{
							main.tabBarR.Items.Remove(ti);
						}
					}

					// return null since we can't share a TabItemTool 
					return null;
				}
				else if ( editInPlaceParent == null)
				{
					// justClose and the title are passed through. A failure to set Owner is
					// ignored, so the window still opens, just without an owner.
					AnyWindow wi = new AnyWindow(control);
					wi.justClose = justClose;
					wi.Title = title;
					try
					{
						wi.Owner = main;
					}
					catch { }
					wi.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
					wi.Show();
					wi.ForcedRedraw();
					return wi;
				}
				// Reached whenever editInPlaceParent is non-null, whatever the tab mode or the
				// forceWindow flag.
				EditInPlaceWindow ei = new EditInPlaceWindow(control, editInPlaceParent);
				ei.Title = title;
				try
				{
					ei.Owner = main;
				}
				catch { }
				ei.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
				ei.Show();
				return ei;
			}
			return null;
		}




		/***************************** CONTEXT MENU SOLUTION ******************/


		private void mnuProfile_Click(object sender, RoutedEventArgs e)
		{
			// The number comes from the current left child count, so with two left tabs the label
			// is "New Profile 2", even if the tab then opens on the right.
			OpenWindowOrTab("New Profile " + (tabL.Children.Count).ToString(), new FProfileControl());
		}

		/// <summary>
		/// Closing the main window shuts down the whole application, which closes any other open
		/// windows too.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Application.Current.Shutdown();
		}


		/// <summary>
		/// Returns the source itself or its nearest ancestor of type T, or null. The search follows
		/// visual parents and falls back to the logical parent when the node is not a Visual or has
		/// no visual parent, which lets it climb out of content elements such as a Run.
		/// </summary>
		static private T VisualUpwardSearch<T>(DependencyObject source) where T : DependencyObject
		{
			DependencyObject returnVal = source;

			while (returnVal != null && !(returnVal is T))
			{
				DependencyObject tempReturnVal = null;
				if (returnVal is System.Windows.Media.Visual)
				{
					tempReturnVal = System.Windows.Media.VisualTreeHelper.GetParent(returnVal);
				}
				if (tempReturnVal == null)
				{
					returnVal = System.Windows.LogicalTreeHelper.GetParent(returnVal);
				}
				else returnVal = tempReturnVal;
			}

			return returnVal as T;
		}


		/// <summary>
		/// The clicked header, lowercased, becomes the aggregate function, so "Sum" on field price
		/// gives "sum" and the suggested name "sumprice". "customize..." opens AddAggregate
		/// instead. Any exception is swallowed, so a failure shows nothing.
		/// </summary>
		private void miAggregate_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                // sender is the content of the menu
                RField field = mnuSourceSelectorControl == null ? null : mnuSourceSelectorControl.GetSelectedField();

                if (field != null)
                {

                    RField fld = field;
                    RTable table = fld.table;
                    // primaryTable may be null. The fixed aggregates then do nothing, while
                    // Customize still opens with a null primary table.
                    RTable primaryTable = UISystem.GetOnlyPrimaryTableJoinedToThisTable(table);
                    string af = ((MenuItem)sender).Header.ToString().ToLower();

                    if (af == "customize...")
                    {
                        AddAggregate wnd = new AddAggregate(primaryTable, table, fld);
                        wnd.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        wnd.Owner = this;
                        wnd.Show();
                        return;
                    }

                    else
                    {

                        if (fld != null && table != null && primaryTable != null)
                        {
                            NameDialog nd = new NameDialog(af + fld.name);
                            nd.Title = "Aggregate";
                            nd.lblName.Content = "Name:";
                            nd.Owner = this;
                            nd.ShowDialog();

                            // NameDialog reports its result through static members, so cancelled
                            // and fileName are read right after the modal ShowDialog returns.
                            if (NameDialog.cancelled)
                            {
                                return;
                            }


                            // The job id is captured by the callback, which closes the job as
                            // successful and refreshes the tree and sets, or closes it with the
                            // call's errors.
                            int id = Job.SubmitTask("Aggregate", "");
                            API.BuildAggregate(UISystem.activeproject, "", primaryTable.name, fld.GetExtendedName(), af, NameDialog.fileName, null, false, _call =>
                            {
                                ABuildAggregate call = (ABuildAggregate)_call;
                                if (call.Succeeded())
                                {
                                    Job.CloseTask(id, true, null);
                                    RefreshTreeAndSets();
                                }
                                else
                                {
                                    Job.CloseTask(id, false, call.errors);
                                }
                            });
                        }

                    }
                }
            }
            catch
            {

            }
        }


		/// <summary>
		/// Builds a count aggregate for the selected table; the suggested name is "count" plus the
		/// table name, e.g. "countorders".
		/// </summary>
		private void miTableAggregate_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// sender is the content of the menu
				RTable table = mnuSourceSelectorControl == null ? null : mnuSourceSelectorControl.GetSelectedTable();

				if (table != null)
				{
					RTable tbl = table;
					RTable primaryTable = UISystem.GetOnlyPrimaryTableJoinedToThisTable( tbl);
					if (tbl != null && primaryTable != null)
					{
						NameDialog nd = new NameDialog("count" + tbl.name);
						nd.Title = "Aggregate";
						nd.lblName.Content = "Name:";
						nd.Owner = this;
						nd.ShowDialog();

						if (NameDialog.cancelled)
						{
							return;
						}


						int id = Job.SubmitTask("Aggregate", "");
						// The table name is passed where the field handler passes the field's
						// extended name.
						API.BuildAggregate(UISystem.activeproject, "", primaryTable.name, tbl.name, "count", NameDialog.fileName, null, false, _call =>
						{
							ABuildAggregate call = (ABuildAggregate)_call;
							if (call.Succeeded())
							{
								Job.CloseTask(id, true, null);
								RefreshTreeAndSets();
							}
							else
							{
								Job.CloseTask(id, false, call.errors);
							}
						});
					}
				}
			}
			catch
			{

			}
		}




		/// <summary>
		/// Both context menus and all the items below stay null until CreateContextMenuSystem runs.
		/// </summary>
		ContextMenu dcm = null;
		ContextMenu cmaggfunction = null;

		MenuItem mmiProfile = null;
		MenuItem mmiIProfile = null;
		MenuItem mmiDelete = null;
		MenuItem mmiProtect = null;
		MenuItem mmiUnProtect = null;
		MenuItem mmiEdit = null;
		MenuItem mmiRename = null;
		MenuItem mmiQuery = null;
		MenuItem mmiCopyUp = null;
		MenuItem mmiCopyDown = null;
		MenuItem mmiGetDetails = null;
		MenuItem mmiTableEngineering = null;
		MenuItem mmiMakeContinuousKey = null;

		MenuItem mmiAutoDashboard = null;

		MenuItem mmiAuditTable = null;
		MenuItem mmiHideInTree = null;
		MenuItem mmiOpenTableInList = null;
		MenuItem mmiDataView = null;
		MenuItem miType = null;
		MenuItem mmiProperties = null;
		MenuItem mmiStats = null;
		MenuItem mmiCreateKeyTable = null;
		MenuItem mmiDetachTable = null;

		MenuItem mmiLogs = null;

		MenuItem miFieldAggregate = null;
		MenuItem miTableAggregate = null;

		MenuItem mnuAdvancedFieldMenu = null;
		MenuItem mnuAdvancedTableMenu = null;

		MenuItem mmiAutoEngineering = null;

		/// <summary>
		/// Builds every context menu item once. Items a permission forbids are usually collapsed
		/// rather than removed, so they still exist. The exceptions are Edit and Rename, which are
		/// only created when Login.AllowsEdit() is true and otherwise stay null, so code using them
		/// must check for null. The AutoTest item is removed from the Tools menu outright.
		/// </summary>
		void CreateContextMenuSystem()
		{
			dcm = new ContextMenu();
			cmaggfunction = new ContextMenu();


			mmiProfile = MenuHelper.CreateMenu(PackIconKind.Percent, "Profile", miView_Click);
			mmiIProfile = MenuHelper.CreateMenu(PackIconKind.PercentCircle, "Index Profile", miIProfile);
			mmiDelete = MenuHelper.CreateRedMenu(PackIconKind.TrashCanOutline, "Delete", miDelete_Click);

			if (!Login.AllowsDeleteObject())
			{
				mmiDelete.Visibility = Visibility.Collapsed;
			}

			mmiProtect = MenuHelper.CreateMenu(PackIconKind.LockOutline, "Protect", miProtectUnProtect_Click);
			mmiUnProtect = MenuHelper.CreateMenu(PackIconKind.TrashCanOutline, "Remove Protection", miProtectUnProtect_Click);

			if (Login.AllowsEdit())
			{
				mmiEdit = MenuHelper.CreateMenu(PackIconKind.PencilOutline, "Edit", miEdit_Click);
				mmiRename = MenuHelper.CreateMenu(PackIconKind.RenameBox, "Rename", miRename_Click);
				if (!Login.AllowsRenameObject())
					mmiRename.Visibility = Visibility.Collapsed;
			}

			mmiHideInTree = MenuHelper.CreateMenu(PackIconKind.RenameBox, "Show/Hide Fields", miShowHideFields_Click);

			mmiAuditTable = MenuHelper.CreateMenu(PackIconKind.NotebookOutline, "Audit", miAuditTable_Click);
			mmiProperties = MenuHelper.CreateMenu(PackIconKind.FormatListChecks, "Properties", miProperties_Click);
			mmiStats = MenuHelper.CreateMenu(PackIconKind.FileDocumentOutline, "Statistics", miStats_Click);
            mmiCreateKeyTable = MenuHelper.CreateMenu(PackIconKind.UnfoldLess, "Make Key Table", miCreateKeyTable_Click);

			mmiDataView = MenuHelper.CreateMenu(PackIconKind.DeskLamp, "DataView", miDataView_Click);
			mmiGetDetails = MenuHelper.CreateMenu(PackIconKind.HamburgerMenu, "Details", miGetDetails_Click);

			mmiAutoDashboard = MenuHelper.CreateMenu(PackIconKind.ScriptTextPlayOutline, "Auto Dashboard", miAutoDashboard_Click);
			if (!Login.AllowsAutoDashboard())
				mmiAutoDashboard.Visibility = Visibility.Collapsed;

			mmiOpenTableInList = MenuHelper.CreateMenu(PackIconKind.TableEdit, "Open In List", miOpenTableInList_Click);

			mmiDetachTable = MenuHelper.CreateMenu(PackIconKind.Puzzle, "Detach", miDetach_Click);

			if (!Login.AllowsProtect())
			{
				mmiProtect.Visibility = Visibility.Collapsed;
				mmiUnProtect.Visibility = Visibility.Collapsed;
			}

			if (!Login.AllowsDetachTable())
				mmiDetachTable.Visibility = Visibility.Collapsed;

			mmiLogs = MenuHelper.CreateMenu(PackIconKind.FormatListChecks, "View Logs", miViewLogs_Click);
			if (!Login.AllowsViewLogs())
				mmiLogs.Visibility = Visibility.Collapsed;

			// The three engineering subitems share one click handler.
			mmiTableEngineering = MenuHelper.CreateMenu(PackIconKind.TableEdit, "Engineering");

			mmiTableEngineering.Items.Add(MenuHelper.CreateMenu(PackIconKind.TableEdit, "IntegerSequenceKey", miTableEngineering_Click));
			mmiTableEngineering.Items.Add(MenuHelper.CreateMenu(PackIconKind.TableEdit, "LongSequenceKey", miTableEngineering_Click));
			mmiTableEngineering.Items.Add(MenuHelper.CreateMenu(PackIconKind.TableEdit, "DiscreteIntegerSequence", miTableEngineering_Click));


			if (!Login.AllowsTableEngineering())
				mmiTableEngineering.Visibility = Visibility.Collapsed;

			mmiAutoEngineering = MenuHelper.CreateMenu(PackIconKind.ScriptTextPlayOutline, "Auto Engineer (Beta)", miAutoEngineering_Click);
			if (!Login.AllowsAutoEngineering())
				mmiAutoEngineering.Visibility = Visibility.Collapsed;

			mmiMakeContinuousKey = MenuHelper.CreateMenu(PackIconKind.Laminate, "MakeContinuousKey", miCreateContinuousKey_Click);


			mnuFieldEngineering = SystemMetadata.MakeFieldEngineeringMenu(null);  // make it as the menu items will be constant!

			mnuFunction.Items.Add(SystemMetadata.MakeFieldFunctionMenu());


			// The engineering-menu permission overrides the individual ones, collapsing these
			// items even when AllowsTableEngineering or AllowsAutoEngineering allowed them.
			if (!Login.AllowsEngineeringMenu())
			{
				mmiTableEngineering.Visibility = Visibility.Collapsed;
				mmiAutoEngineering.Visibility = Visibility.Collapsed;
				mmiMakeContinuousKey.Visibility = Visibility.Collapsed;
			}


			mmiQuery = MenuHelper.CreateMenu(PackIconKind.AbacusOutline, "Query", miQuery_Click);
			mmiCopyUp = MenuHelper.CreateMenu(PackIconKind.ContentCopy, "Copy Up", miCopyUp_Click);
			mmiCopyDown = MenuHelper.CreateMenu(PackIconKind.VectorDifference, "Copy Down", miCopyDown_Click);



			// create field aggregates

			miFieldAggregate = MenuHelper.CreateMenu(PackIconKind.Sigma, "Aggregate");
			// These headers become the function names in miAggregate_Click, and "Customize..."
			// must still lowercase to "customize..." to open the custom dialog.
			miFieldAggregate.Items.Add(MenuHelper.CreateMenu("Sum", miAggregate_Click));
			miFieldAggregate.Items.Add(MenuHelper.CreateMenu("Min", miAggregate_Click));
			miFieldAggregate.Items.Add(MenuHelper.CreateMenu("Max", miAggregate_Click));
			miFieldAggregate.Items.Add(MenuHelper.CreateMenu("Avg", miAggregate_Click));
			miFieldAggregate.Items.Add(MenuHelper.CreateMenu("Customize...", miAggregate_Click));

			miTableAggregate = MenuHelper.CreateMenu("Aggregate");
			// The single Count entry sends "count" to miTableAggregate_Click.
			miTableAggregate.Items.Add(MenuHelper.CreateMenu("Count", miTableAggregate_Click));



			mnuAdvancedFieldMenu = MenuHelper.CreateMenu(PackIconKind.Laser, "Advanced");
			mnuAdvancedTableMenu = MenuHelper.CreateMenu(PackIconKind.Laser, "Advanced");

			if (!Login.AllowsAdvancedContextMenu())
			{
				mnuAdvancedFieldMenu.Visibility = Visibility.Collapsed;
				mnuAdvancedTableMenu.Visibility = Visibility.Collapsed;
			}


			if (!Login.AllowsAutoTest())
			{
				mnuTools.Items.Remove(mnuAutoTest);
			}


		}

		/// <summary>
		/// Opens the show/hide-fields dialog modally for the selected table; with no table selected
		/// it does nothing.
		/// </summary>
		private void miShowHideFields_Click(object sender, RoutedEventArgs e)
		{
			RTable t = mnuSourceSelectorControl == null ? null : mnuSourceSelectorControl.GetSelectedTable();

			if (t != null)
			{
				HidelFields hf = new HidelFields(t);
				hf.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				hf.Owner = this;
				hf.ShowDialog();
			}


		}

		private void miAuditTable_Click(object sender, RoutedEventArgs e)
		{
			RTable t = mnuSourceSelectorControl == null ? null : mnuSourceSelectorControl.GetSelectedTable();

			if (t != null)
			{
				// The audit control is filled from the table before it is opened as a tab or a
				// window titled with the table name.
				DataAuditControl dac = new DataAuditControl();
				dac.PopulateFromTable(t, false);
				OpenWindowOrTab("Audit: " + t.name, dac);
			}
		}

		
		/// <summary>
		/// Lists the selected table's load info and then its load logs, one entry per
		/// CRLF-terminated line, skipping either list when it is null, and shows the text in a
		/// Notepad window.
		/// </summary>
		private void miViewLogs_Click(object sender, RoutedEventArgs e)
		{
			RTable t = mnuSourceSelectorControl == null ? null : mnuSourceSelectorControl.GetSelectedTable();

			 if(t != null)
             {
				string display = "";

				if (t.loadInfo != null)
				{
					foreach (var l in t.loadInfo)
					{
						display += l.ToString() + "\r\n";
					}
				}

				if (t.loadLogs != null)
				{
					foreach (var l in t.loadLogs)
					{
						display += l.ToString() + "\r\n";
					}
				}

				Notepad np = new Notepad(display);
				Adopt(np);
				np.Show();
			}
		}

	}
}
