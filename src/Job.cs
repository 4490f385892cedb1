using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex
{
	/// <summary>
	/// The jobs window: every long task and file transfer is listed here while it runs and after
	/// it ends. The window is made on the first job and kept in MainWindow.JobWindow.
	/// </summary>
	public class Job : Window
	{
		/// <summary>
		/// One row of the list.
		/// </summary>
		public class JobEntry
		{
			public int Id { get; set; }
			public string Type { get; set; }
			public string Name { get; set; }
			public string State { get; set; }
			public string Started { get; set; }
			public string Message { get; set; }
		}

		private static readonly ObservableCollection<JobEntry> jobs = new ObservableCollection<JobEntry>();
		private static int lastId = 0;
		private readonly DataGrid grid;

		public Job()
		{
			Title = "Jobs";
			Width = 640;
			Height = 320;
			grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, ItemsSource = jobs };
			Content = grid;
			Closing += (s, e) =>
			{
				// The window is only hidden, so the list stays for the next job.
				e.Cancel = true;
				Hide();
			};
		}

		private static void OnUI(Action a)
		{
			if (Application.Current.Dispatcher.CheckAccess())
				a();
			else
				Application.Current.Dispatcher.BeginInvoke(a);
		}

		private static void ShowJobs()
		{
			if (MainWindow.JobWindow == null)
			{
				MainWindow.JobWindow = new Job();
				MainWindow.Adopt(MainWindow.JobWindow);
			}
			MainWindow.JobWindow.Show();
		}

		/// <summary>
		/// Lists a new running job and returns its id, for CloseTask.
		/// </summary>
		public static int SubmitTask(string type, string name)
		{
			int id;
			lock (jobs)
			{
				id = ++lastId;
			}
			JobEntry entry = new JobEntry { Id = id, Type = type, Name = name, State = "Running", Started = DateTime.Now.ToString("HH:mm:ss"), Message = "" };
			OnUI(() =>
			{
				jobs.Add(entry);
				ShowJobs();
			});
			return id;
		}

		/// <summary>
		/// Marks the job done or failed. A window given as the result is opened; errors (a list of
		/// messages or an exception) are shown in the job's row.
		/// </summary>
		public static void CloseTask(int id, bool ok, object result)
		{
			OnUI(() =>
			{
				JobEntry entry = null;
				foreach (JobEntry j in jobs)
				{
					if (j.Id == id)
						entry = j;
				}
				if (entry == null)
					return;
				entry.State = ok ? "Complete" : "Failed";
				if (result is Window w)
				{
					MainWindow.Adopt(w);
					w.Show();
				}
				else if (result is IEnumerable<string> errors)
				{
					entry.Message = string.Join("; ", errors);
				}
				else if (result is Exception ex)
				{
					entry.Message = ex.Message;
				}
				else if (result != null)
				{
					entry.Message = result.ToString();
				}
				// Rows are plain objects, so the list is refreshed to show the change.
				MainWindow.JobWindow?.grid.Items.Refresh();
			});
		}

		/// <summary>
		/// Runs one server request as a job.
		/// </summary>
		private static void RunRequest(string type, string name, Func<ABase> work)
		{
			int id = SubmitTask(type, name);
			Task.Factory.StartNew(() =>
			{
				try
				{
					ABase call = work();
					CloseTask(id, call.Succeeded(), call.Succeeded() ? null : call.errors);
				}
				catch (Exception e)
				{
					CloseTask(id, false, e);
				}
			});
		}

		/// <summary>
		/// Reads each server file (paths[i], of sizes[i] bytes) and writes it into folder under
		/// filenames[i], one job per file.
		/// </summary>
		public static void SubmitDownloads(string project, string folder, List<string> paths, List<string> filenames, List<long> sizes)
		{
			for (int i = 0; i < paths.Count; i++)
			{
				string path = paths[i];
				string target = Path.Combine(folder, filenames[i]);
				RunRequest("Download", filenames[i] + " (" + sizes[i].ToString("#,##0") + " bytes)", () =>
				{
					ARaw call = new ARaw(new BsonDocument { { "method", "ReadBytes" }, { "project", project }, { "path", path } });
					call.Execute();
					if (call.Succeeded())
					{
						File.WriteAllBytes(target, call.response["bytes"].AsByteArray);
					}
					return call;
				});
			}
		}

		/// <summary>
		/// Writes a local file into the server folder destinationPath, under its own name.
		/// </summary>
		public static void SubmitUpload(string project, string file, string destinationPath)
		{
			RunRequest("Upload", Path.GetFileName(file), () =>
			{
				ARaw call = new ARaw(new BsonDocument
				{
					{ "method", "WriteBytes" },
					{ "project", project },
					{ "path", destinationPath + Path.GetFileName(file) },
					{ "bytes", new BsonBinaryData(File.ReadAllBytes(file)) }
				});
				call.Execute();
				return call;
			});
		}

		/// <summary>
		/// Unpacks the server archive into the server folder, replacing files there when overwrite
		/// is set.
		/// </summary>
		public static void SubmitExtract(string project, string folder, string archive, bool overwrite)
		{
			RunRequest("Extract", archive, () =>
			{
				ARaw call = new ARaw(new BsonDocument
				{
					{ "method", "ArchiveFiles" },
					{ "project", project },
					{ "extract", true },
					{ "archive", archive },
					{ "folder", folder },
					{ "overwrite", overwrite }
				});
				call.Execute();
				return call;
			});
		}

		/// <summary>
		/// Packs the server files into the archive archiveName in the server folder.
		/// </summary>
		public static void SubmitArchive(string project, string archiveName, string folder, List<string> files)
		{
			RunRequest("Archive", archiveName, () =>
			{
				ARaw call = new ARaw(new BsonDocument
				{
					{ "method", "ArchiveFiles" },
					{ "project", project },
					{ "archive", archiveName },
					{ "folder", folder },
					{ "files", new BsonArray(files) }
				});
				call.Execute();
				return call;
			});
		}
	}
}
