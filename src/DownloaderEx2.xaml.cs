/*
 * A WPF window for browsing a remote disk as a folder tree and acting on the files in the selected
 * folder. The tree on the left shows folders and the grid on the right shows that folder's files.
 * Loading runs on a background task and hands the tree rebuild back to the UI thread through the
 * Dispatcher. When the feature list contains 18, each folder's contents are fetched on demand and
 * marked with hasUpdated; otherwise the whole disk is fetched at once by Reload. The file buttons
 * collect the checked files of the selected folder and submit them as jobs or requests tagged with
 * the active project.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using MelvaVex.BCommon;
using MelvaVex.Proxy;
using static BCommon.BTools;
using BTools = BCommon.BTools;
using System.Threading.Tasks;
using MongoDB.Bson;
using Ookii.Dialogs.Wpf;

namespace MelvaVex
{
	/// <summary>
	/// Interaction logic for DownloaderEx2.xaml
	/// </summary>
	public partial class DownloaderEx2 : System.Windows.Window
	{

		/// <summary>
		/// Set only in the "SelectUpload" mode of btnUpload_Click, once per chosen file, so after a
		/// multi-file upload it holds the destination of the last file.
		/// </summary>
		public string uploadedFileLocation;
		/// <summary>
		/// Local path of the file being uploaded in "SelectUpload" mode; like uploadedFileLocation,
		/// it is overwritten on each loop pass.
		/// </summary>
		public string uploadedFilePath;
		private ContextMenu cmMenu;
		/// <summary>
		/// Mode string set by SetAction; "SelectUpload" changes both the button layout and how
		/// btnUpload_Click submits files.
		/// </summary>
		private string action = "";
		/// <summary>
		/// Root of the remote disk returned by BTools.GetDisk; PopulatAll builds the tree from it
		/// and UpdateFolderData adds fetched files to its subDirectories.
		/// </summary>
		private RemoteDirectoryEntry rootDiskEntry;
		private bool hideDateSize = false;


		public DownloaderEx2()
		{
			InitializeComponent();

			UISystem.Style(this);
			// Login.Scale is given both the window and its main grid.
			Login.Scale(this, this.gmain);

			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormClosing);
			this.Activated += new EventHandler(DownloaderEx_Activated);
			Loaded += DownloaderEx2_Loaded;
			// The size is 75% by 60% of the main window's rectangle; if reading it throws, the
			// exception is dropped and the size set in XAML is kept.
			try
			{
				this.Width = MainWindow.main.MainRectangle.ActualWidth * 0.75;
				this.Height = MainWindow.main.MainRectangle.ActualHeight * 0.6;
			}
			catch
			{

			}
			this.locationTree.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(LocationTree_PreviewMouseRightButtonDown);

		}

		private void LocationTree_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{

			// The click can land on any visual inside a row, so the loop walks up the parents to
			// the enclosing RadTreeViewItem and selects it; the menu then acts on the folder that
			// was right-clicked.
			DependencyObject originalSource = e.OriginalSource as DependencyObject;

			RadTreeViewItem radItem = null;
			while (originalSource != null)
			{
				originalSource = VisualTreeHelper.GetParent(originalSource);
				radItem = originalSource as RadTreeViewItem;
				if (radItem != null)
				{
					this.locationTree.SelectedItem = radItem;
					break;
				}
			}

			ContextMenu menu = new ContextMenu();
			menu.Items.Add(MenuHelper.CreateMenu("New Folder", new RoutedEventHandler(this.CreateNewFolder)));
			// The plugin entry is offered only when the selected item's ToString() is exactly
			// "Plugins".
			if (this.locationTree.SelectedItem != null && this.locationTree.SelectedItem.ToString() == "Plugins")
			{
				menu.Items.Add(MenuHelper.CreateMenu("Refresh Plugins", new RoutedEventHandler(this.RefreshPlugins)));
			}
			Login.Scale(menu);

			menu.PlacementTarget = sender as UIElement;
			menu.IsOpen = true;
			return;
		}

		private void CreateNewFolder(object sender, RoutedEventArgs e)
		{
			btNewFolder_Click(sender, e);
		}

		private void RefreshPlugins(object sender, RoutedEventArgs e)
		{
			new AProcessTextCommand("reset plugins").Execute();
			MainWindow.main.ResetPlugins();
		}

		private void DownloaderEx2_Loaded(object sender, RoutedEventArgs e)
		{
			Reload();
		}

		private void Reload()
		{
			// The window stays disabled until the Dispatcher callback below finishes.
			// BusyThenWaitForRendered is paired with WaitForRenderedThenDone in that callback.
			this.IsEnabled = false;
			BTools.BusyThenWaitForRendered();
			Task.Factory.StartNew(() =>
			{
				System.Threading.Thread.Sleep(500);
				try
				{
                    // GetDisk is passed 0 when the feature list contains 18 and called with no
                    // argument otherwise; if it throws, rootDiskEntry keeps its previous value.
                    if (ASystemLogin.features.Contains(18))
                    {
						this.rootDiskEntry = BTools.GetDisk(0);
					}
					else
					{
						this.rootDiskEntry = BTools.GetDisk();
					}
				}
				catch
				{
				}
				// Tree items are UI elements, so PopulatAll is marshalled back to the UI thread
				// instead of running on the background task.
				this.Dispatcher.BeginInvoke((Action)(() =>
				{
					try
					{
						PopulatAll();
					}
					catch
					{

					}
					this.IsEnabled = true;
					BTools.WaitForRenderedThenDone();
				}));
			});
		}

		private void DownloaderEx_Activated(object sender, System.EventArgs e)
		{
			// Removes itself on the first activation, so later activations do nothing; removal
			// with a new delegate works because delegates to the same method on the same target
			// compare equal.
			this.Activated -= new System.EventHandler(DownloaderEx_Activated);
		}




		private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			MainWindow.main.Focus();
		}

		/// <summary>
		/// Builds three index-aligned lists (remote path, name, size), one entry per checked file,
		/// and queues a download of all of them into a local folder chosen in the dialog.
		/// </summary>
		private void btnImport_Click(object sender, RoutedEventArgs e)
		{
			if (locationTree.SelectedItem is RadTreeViewItem)
            {
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				RemoteDirectoryEntry dir = item.Tag as RemoteDirectoryEntry;
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (dir != null)
                {
					files = dir.GetSelectedFiles();
                }
				if (files.Count > 0)
                {
					List<String> paths = new List<string>();
					List<String> filenames = new List<string>();
					List<long> sizes = new List<long>();

					foreach (RemoteFileEntry entry in files)
					{
						paths.Add(entry.GetFullPath(dir));
						filenames.Add(entry.name);
						sizes.Add(entry.Size);
					}

					VistaFolderBrowserDialog FolderDialog = new VistaFolderBrowserDialog();
					FolderDialog.Description = "Please select a folder.";
					FolderDialog.UseDescriptionForTitle = true;
					// ShowDialog returns a nullable bool; nothing is submitted unless the user
					// confirms a folder.
					if ((bool)FolderDialog.ShowDialog(this))
                    {
						Job.SubmitDownloads(UISystem.activeproject,FolderDialog.SelectedPath , paths,filenames,sizes);
					}
				}

			}
		}

		private void btnUnzip(object sender, RoutedEventArgs e)
		{
			if (locationTree.SelectedItem is RadTreeViewItem)
			{
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				RemoteDirectoryEntry dir = item.Tag as RemoteDirectoryEntry;
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (dir != null)
				{
					files = dir.GetSelectedFiles();
				}
				if (files.Count > 0)
				{
					List<String> paths = new List<string>();
					foreach (RemoteFileEntry entry in files)
					{
						paths.Add(entry.GetFullPath (dir));
					}
					// Exactly one checked file is needed; with two or more nothing is submitted.
					// The archive is extracted into the selected folder itself.
					if (paths.Count == 1)   //currently only suppport 1
                    {
						bool overwriteFile = false;
						// The dialog's "Yes" button returns OK, which sets overwriteFile to true.
						if (MessageDialog.Show("", "Overwrite existing files?", "Yes","No") == MessageBoxResult.OK)
                        {
							overwriteFile = true;
                        }
						Job.SubmitExtract(UISystem.activeproject,dir.GetFullPath(), paths[0], overwriteFile);
					}
				}

			}
		}

		private void btnQuickView(object sender, RoutedEventArgs e)
		{
			if (locationTree.SelectedItem is RadTreeViewItem)
			{
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				RemoteDirectoryEntry dir = item.Tag as RemoteDirectoryEntry;
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (dir != null)
				{
					files = dir.GetSelectedFiles();
				}
				// The file comes from the grid's current row, not from the checked files, so
				// right-clicking a row and choosing View reads that row.
				RemoteFileEntry selectedFile = this.dgFiles.SelectedItem as RemoteFileEntry;
                if (selectedFile != null)
                {
					// The read is asynchronous: the callback either opens the returned content in
					// a Notepad window owned by the main window or shows the request's errors.
					API.ReadFile(selectedFile.GetFullPath(dir), 4096, (delegate (ABase _call)
					{
						AReadFile read = (AReadFile)_call;
						if (read.Succeeded())
						{
							Notepad np = new Notepad(read.content);
							MainWindow.Adopt(np);
							np.Show();
						}
						else
						{
							MessageDialog.Show("", read.ReportErrors(""));
						}
					}));

				}


			}

		}



		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			if (locationTree.SelectedItem is RadTreeViewItem)
			{
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				RemoteDirectoryEntry dir = item.Tag as RemoteDirectoryEntry;
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (dir != null)
				{
					files = dir.GetSelectedFiles();
				}
				if (files.Count > 0)
				{
					List<String> filenames = new List<string>();

					foreach (RemoteFileEntry entry in files)
					{
						filenames.Add(entry.GetFullPath(dir));
					}
                    if (filenames.Count > 0)
                    {
						// Nothing is deleted unless the user confirms the dialog, which names the
						// count of checked files.
						if (MessageDialog.ShowRed("", "Are you sure you want to delete " + filenames.Count.ToString () + " file(s)?", "Delete") != MessageBoxResult.OK)
						{
							return;
						}

						// The wait cursor and the disabled grid are restored in the Dispatcher
						// callback, after Refresh has run, even when the delete or the refresh
						// throws.
						Mouse.OverrideCursor = Cursors.Wait;
						gmain.IsEnabled = false;
						Task.Factory.StartNew(() =>
						{
							System.Threading.Thread.Sleep(500);
							try
							{
								var t = new ADeleteFiles(UISystem.activeproject, "", filenames);
								t.Execute();
							}
							catch
							{
							}
							this.Dispatcher.BeginInvoke((Action)(() =>
							{
								try
								{
									Refresh();
								}
								catch
								{
								}
								Mouse.OverrideCursor = null;
								gmain.IsEnabled = true;
							}));
						});
					}
				}

			}
		}



		/// <summary>
		/// Returns the RemoteDirectoryEntry tagged on the selected tree row, or null when nothing
		/// is selected or the tag is something else.
		/// </summary>
		private RemoteDirectoryEntry GetSelectedDirectory()
		{
			if (locationTree.SelectedItem is RadTreeViewItem)
			{
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				return item.Tag as RemoteDirectoryEntry;
			}
			return null;
		}



		private void btnRefresh_Click(object sender, RoutedEventArgs e)
		{
			// The grid is emptied first so stale rows do not stay visible while Refresh reloads.
			this.dgFiles.ItemsSource = null;
			this.dgFiles.Rebind();
			Refresh();
		}

		/// <summary>
		/// Walks the tree one path level at a time by stripping each matching folder's location
		/// from the front of the path. For example, the path "root/sub" at an item with location
		/// "root" leaves "/sub", then "sub", and the search goes on in that item's children. There
		/// a child with location "sub" leaves "", so that child is selected and expanded, and each
		/// ancestor is expanded as true returns. The first sibling whose location is a prefix
		/// decides the result; later siblings are not tried.
		/// </summary>
		private bool SetSelectedDirectoryFromPath(ItemCollection items, string path)
		{
			if (path != null)
			{
				foreach (var item in items)
				{
					if (item is RadTreeViewItem)
					{
						RadTreeViewItem item2 = (RadTreeViewItem)item;
						if (item2.Tag is RemoteDirectoryEntry)
						{
							RemoteDirectoryEntry dir = item2.Tag as RemoteDirectoryEntry;
							if (path.StartsWith(dir.location))
							{
								string path2 = path.Substring(dir.location.Length);
								if (path2.StartsWith("/"))
								{
									path2 = path2.Substring(1);
								}
								if (path2 == "")
								{
									item2.IsExpanded = true;
									locationTree.SelectedItem = item2;
									return true;
								}
								bool temp = SetSelectedDirectoryFromPath(item2.Items, path2);
								if (temp)
								{
									item2.IsExpanded = true;
								}
								return temp;
							}
						}
					}
				}
			}

			return false;
		}


		private void Refresh()
		{
            // In per-folder mode, clearing hasUpdated and re-running the selection handler makes
            // UpdateFolderData fetch the selected folder again. Otherwise the whole disk is
            // reloaded, and PopulatAll restores the selection by path.
            if (ASystemLogin.features.Contains(18))
            {
				RadTreeViewItem selectedItem = locationTree.SelectedItem as RadTreeViewItem;

				if (selectedItem != null)
				{
					if (selectedItem.Tag != null)
					{
						var rdentry = selectedItem.Tag as RemoteDirectoryEntry;
						if (rdentry != null)
                        {
							rdentry.hasUpdated = false;
                        }
					}
				}

				locationTree_SelectionChanged(null, null);
			}
			else
			{
				Reload();
			}
		}

		private void btnUpload_Click(object sender, RoutedEventArgs e)
		{
			var selectedItem = locationTree.SelectedItem as RadTreeViewItem;

			if (selectedItem != null)
			{
                try
                {
					var de = selectedItem.Tag as RemoteDirectoryEntry;
					List<string> selectedFilenames =null;
					// OpenMultiFile fills selectedFilenames only when it returns true, and the
					// upload is skipped unless the selected row carries a directory.
					if (de != null && BTools.OpenMultiFile(out selectedFilenames, "all|*.*", "all"))
					{
						string destinationPath = de.GetFullPath();
						// In "SelectUpload" mode this window is hidden and each file goes through
						// its own modal progress dialog, which receives this window; otherwise
						// each file is queued as a separate upload job.
						if (action == "SelectUpload")
                        {
							foreach (var selectedFilename in selectedFilenames)
                            {
								this.uploadedFileLocation = destinationPath;
								this.uploadedFilePath = selectedFilename;
								this.Visibility = Visibility.Collapsed;
								var task = new GeneralProjectDialog("Uploading....");
								task.Owner = MainWindow.main;
								task.SubmitUpload(UISystem.activeproject, selectedFilename, destinationPath, this);
								task.ShowDialog();

							}
						}
						else
						{
							foreach (var selectedFilename in selectedFilenames)
							{
								Job.SubmitUpload(UISystem.activeproject, selectedFilename, destinationPath);
							}
						}

						Refresh();
					}
				}
				catch
                {

                }

			}

		}


		private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
			if (locationTree.SelectedItem is RadTreeViewItem)
			{
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				RemoteDirectoryEntry dir = item.Tag as RemoteDirectoryEntry;
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (dir != null)
                {
					// Marks every row currently in the grid's Items; Rebind redraws the grid so
					// the check boxes show the new state.
					foreach (var o in this.dgFiles.Items)
                    {
						RemoteFileEntry x = o as RemoteFileEntry;
						if (x!= null)
                        {
							x.Selected = true;
                        }
                    }
					this.dgFiles.Rebind();
                }
			}
		}

		private void btClearAll_Click(object sender, RoutedEventArgs e)
		{
			if (locationTree.SelectedItem is RadTreeViewItem)
			{
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				RemoteDirectoryEntry dir = item.Tag as RemoteDirectoryEntry;
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (dir != null)
                {
					// Clearing goes through the directory entry rather than the grid rows, then
					// Rebind redraws the grid.
					dir.ClearSelectedFiles();
					this.dgFiles.Rebind();
				}
			}
		}

		private void btResetFilters_Click(object sender, RoutedEventArgs e)
		{
			this.dgFiles.FilterDescriptors.Clear();
		}

		private void btnFlush_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			ATemplatePush.FlushTemplateCache();
		}



		/// <summary>
		/// Only "SelectUpload" changes anything: every other action button is hidden, and the
		/// upload button is doubled in width and moved to the import button's margin, so it becomes
		/// the window's main control.
		/// </summary>
		public void SetAction(string a)
		{
			this.action = a;
			if (this.action == "SelectUpload")
			{
				this.b0.Visibility = Visibility.Hidden;
				this.b1.Visibility = Visibility.Hidden;
				this.b2.Visibility = Visibility.Hidden;
				this.b3.Visibility = Visibility.Hidden;
				this.b4.Visibility = Visibility.Hidden;
				this.btnDelete.Visibility = Visibility.Hidden;
				this.btnArchive.Visibility = Visibility.Hidden;
				this.btnImport.Visibility = Visibility.Hidden;
				this.btnUpload.Width = btnUpload.Width *2;
				this.btnUpload.Margin = btnImport.Margin;
				this.btnUpload.Content = "Select File To Upload";
			}
		}
		#region Files grid events

		private void dgFiles_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{

			// The menu is built for the current grid row. View is added only for ".txt" files (in
			// any letter case) whose Size is below 128000.
			var file = this.dgFiles.SelectedItem as RemoteFileEntry;
			if (file != null)
            {
				cmMenu = new ContextMenu();
				cmMenu.Items.Add(MenuHelper.CreateMenu("Decompress "+file.Filename, new RoutedEventHandler(this.btnUnzip)));
				if (file.Filename.ToLower().EndsWith (".txt") && file.Size < 128000)
                {
					cmMenu.Items.Add(MenuHelper.CreateMenu("View " + file.Filename, new RoutedEventHandler(this.btnQuickView)));
				}
				Login.Scale(cmMenu);
				cmMenu.PlacementTarget = sender as UIElement;
				cmMenu.IsOpen = true;
			}
			return;
		}

		private void btDecompress_Click(object sender, RoutedEventArgs e)
		{
			// btnUnzip ignores its arguments, so passing nulls is enough.
			btnUnzip(null, null);
		}
		#endregion

		#region Browse and tree methods

		private void PopulatAll()
		{
			try
            {
				// The selection is read before the tree is cleared, because clearing the items
				// also drops the selection. The path is then used to select the same folder in the
				// rebuilt tree.
				RemoteDirectoryEntry selectedItem = GetSelectedDirectory();
				this.locationTree.Items.Clear();
				if (this.rootDiskEntry != null)
				{
					var tree = this.rootDiskEntry.GetAsTreeView();
					if (tree != null)
					{
						foreach (var entry in tree)
						{
							this.locationTree.Items.Add(entry);
						}
					}

					if (selectedItem != null)
					{
						SetSelectedDirectoryFromPath(this.locationTree.Items, selectedItem.GetFullPath());
					}
				}
			}
			catch
            {

            }

		}





		#endregion

		/// <summary>
		/// Also called by Refresh with null arguments, which the handler does not read.
		/// </summary>
		private void locationTree_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			RadTreeViewItem selectedItem = locationTree.SelectedItem as RadTreeViewItem;

			if (selectedItem != null)
			{
				try
				{
					var rd = selectedItem.Tag as RemoteDirectoryEntry;
					if (rd != null)
					{
						var l = rd.GetFullPath();
						// In per-folder mode, a folder that has not yet been fetched is handed to
						// UpdateFolderData, which fills the grid itself once the fetch completes.
						if (ASystemLogin.features.Contains(18))
                        {
							if (!rd.hasUpdated)
							{
								UpdateFolderData(selectedItem, rd);
								return;
							}
						}

						this.IsEnabled = false;
						BTools.BusyThenWaitForRendered();
						try
						{
							try
							{
								// When the folder is not fetched separately, its files are already
								// in memory, so the grid is filled synchronously while the window
								// is disabled.
								dgFiles.ItemsSource = rd.GetFiles();
								dgFiles.Rebind();
							}
							catch
							{
							}
						}
						finally
						{
							this.IsEnabled = true;
							BTools.WaitForRenderedThenDone();
						}
					}
				}
				catch
				{
				}
			}
			return;
		}

		private void UpdateFolderData (RadTreeViewItem selected, RemoteDirectoryEntry rd)
        {
			if (!ASystemLogin.features.Contains(18))
            {
				return;
            }

			if (selected == null || rd == null)
			{
				return;
			}
			// The folder's entries and its tree children are cleared before the request is sent,
			// so the folder shows empty until the callback adds the fetched items.
			this.IsEnabled = false;
			rd.ClearEntries();
			selected.Items.Clear();

			BTools.BusyThenWaitForRendered();
			Task.Factory.StartNew(() =>
			{
                try
                {
					// Asks the server for the disk one level deep below this folder's full path;
					// ReadFileInfo is given the response before the "disk" array is read out of
					// it.
					ARaw response1 = new ARaw(new BsonDocument { { "method", "GetDisk" }, { "depth", 1 }, { "baseFolder", rd.GetFullPath()} });

					response1.Execute();
					RemoteDirectoryEntry.ReadFileInfo(response1.response);
					List<String> entries = null;
					entries = global::BCommon.BMongoTools.BsonStringArrayToList(response1.response, "disk");
					entries.Sort();

					List<string> newfiles = new List<string>();
                    foreach (var d in entries) {
						// An entry is treated as a file when its last '%' is not the final
						// character; entries ending in '%' or containing no '%' are skipped here.
						// For example, "a%b%f.txt" gives the subDir "a%b%", which is looked up in
						// llocationsId.
						int index = d.LastIndexOf("%");
						if (index != -1)
                        {
							if (index != d.Length -1) //file
                            {
								string subDir = d.Substring(0,index+1);
								var i = BTools.llocationsId.IndexOf(subDir);
								if (i!= -1)
                                {
									// The index found in BTools.llocationsId is used directly on
									// rootDiskEntry.subDirectories, so the two lists must stay in
									// the same order.
									rootDiskEntry.subDirectories[i].AddEntry(d, ref newfiles);
                                }
							}
                        }
                    }
				}
				catch
                {

                }
				this.Dispatcher.BeginInvoke((Action)(() =>
				{
					try
					{
						List<RadTreeViewItem> tree = rd.GetAsTreeView();
						if (tree != null)
						{
							foreach (var entry2 in tree)
							{
								selected.Items.Add(entry2);
							}
						}
						dgFiles.ItemsSource = rd.GetFiles();
						dgFiles.Rebind();
						// hasUpdated is set only after the tree and grid are rebuilt, so selecting
						// this folder again uses the in-memory data instead of fetching again.
						rd.hasUpdated = true;
					}
					catch
					{
					}
					this.IsEnabled = true;
					BTools.WaitForRenderedThenDone();
				}));
			});
		}

		private void btnArchive_Click(object sender, RoutedEventArgs e)
		{
			if (locationTree.SelectedItem is RadTreeViewItem)
			{
				RadTreeViewItem item = (locationTree.SelectedItem as RadTreeViewItem);
				RemoteDirectoryEntry dir = item.Tag as RemoteDirectoryEntry;
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (dir != null)
				{
					files = dir.GetSelectedFiles();
				}
				if (files.Count > 0)
				{
					List<String> filenames = new List<string>();

					foreach (RemoteFileEntry entry in files)
					{
						filenames.Add(entry.GetFullPath(dir));
					}
					if (filenames.Count > 0)
					{
						// A null from the dialog cancels the archive. The job gets the selected
						// folder's path and the full paths of the checked files.
						string archiveName = BTools.GetFromDialog("Archive Name:");
						if (archiveName != null)
						{
							Job.SubmitArchive(UISystem.activeproject, archiveName, dir.GetFullPath(), filenames);
						}
					}

				}

			}
		}

		private void btNewFolder_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var parentFolder = GetSelectedDirectory();
				List<RemoteFileEntry> files = new List<RemoteFileEntry>();
				if (parentFolder != null)
				{
					String name = BTools.GetFromDialog("Create Folder In " + parentFolder.name);
					if (name != null && name != "")
					{
						// The new folder's name is the parent's full path followed directly by the
						// trimmed input, with no separator added here. Empty or cancelled input
						// creates nothing.
						var request = new ARaw(new BsonDocument { { "method", "CreateSourceDirectory" }, { "name", parentFolder.GetFullPath() + name.Trim() } });
						request.Execute();
						Refresh();
					}
				}
			}
			catch
			{
			}
		}

		private void btnDateSize_Click(object sender, RoutedEventArgs e)
		{

			// A single flag drives both columns, so date and size are always shown or hidden
			// together.
			hideDateSize = !hideDateSize;
			dateColumn.IsVisible = !hideDateSize;
			sizeColumn.IsVisible = !hideDateSize;
		}
	}
}
