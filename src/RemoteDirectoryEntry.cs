using System.Collections.Generic;
using System.Linq;
using BCommon;
using MongoDB.Bson;
using Telerik.Windows.Controls;

namespace MelvaVex
{
	/// <summary>
	/// A folder of the server's disk. The server writes paths with '%' after each folder, so
	/// "a%b%" is folder b in folder a and "a%b%file.txt" a file in it. location is the folder's
	/// own part ("b%"), and the full path joins the locations from the top.
	/// </summary>
	public class RemoteDirectoryEntry
	{
		public string name = "";
		public string location = "";
		public RemoteDirectoryEntry parent;
		public List<RemoteDirectoryEntry> subDirectories = new List<RemoteDirectoryEntry>();
		public List<RemoteFileEntry> files = new List<RemoteFileEntry>();
		/// <summary>
		/// Set once the folder's contents have been fetched and shown.
		/// </summary>
		public bool hasUpdated;

		/// <summary>
		/// Length and date of each file of the last disk reply, by its entry; AddEntry gives them
		/// to the files it makes.
		/// </summary>
		static Dictionary<string, (long size, string date)> fileInfo = new Dictionary<string, (long, string)>();

		/// <summary>
		/// Keeps the lengths and dates of a disk reply: "fileLengths" and "fileDates" run parallel
		/// to "disk", and are used only when each holds one value per entry.
		/// </summary>
		public static void ReadFileInfo(BsonDocument reply)
		{
			fileInfo.Clear();
			List<string> disk = reply.BsonStringArrayToList("disk");
			List<string> dates = reply.BsonAnyArrayToStringList("fileDates");
			List<long> lengths = reply.BsonLongArrayToList("fileLengths");
			if (disk == null || dates == null || lengths == null || dates.Count != disk.Count || lengths.Count != disk.Count)
				return;
			for (int i = 0; i < disk.Count; i++)
				fileInfo[disk[i]] = (lengths[i], dates[i]);
		}

		/// <summary>
		/// The top folder has the name "".
		/// </summary>
		public RemoteDirectoryEntry(string _name, RemoteDirectoryEntry _parent)
		{
			name = _name ?? "";
			location = name == "" ? "" : name + "%";
			parent = _parent;
		}

		public string GetFullPath()
		{
			return (parent != null ? parent.GetFullPath() : "") + location;
		}

		/// <summary>
		/// Adds one entry of the server's disk list below this folder, making the folders on its
		/// path as needed. A file not held before is also added to newfiles. An entry may hold the
		/// whole path from the top or the path below this folder.
		/// </summary>
		public void AddEntry(string entry, ref List<string> newfiles)
		{
			string own = GetFullPath();
			string rest = entry;
			if (own != "" && rest.StartsWith(own))
			{
				rest = rest.Substring(own.Length);
			}
			string[] parts = rest.Split('%');
			RemoteDirectoryEntry dir = this;
			for (int i = 0; i < parts.Length - 1; i++)
			{
				if (parts[i] == "")
				{
					continue;
				}
				RemoteDirectoryEntry sub = dir.subDirectories.FirstOrDefault(d => d.name == parts[i]);
				if (sub == null)
				{
					sub = new RemoteDirectoryEntry(parts[i], dir);
					dir.subDirectories.Add(sub);
				}
				dir = sub;
			}
			string fileName = parts[parts.Length - 1];
			if (fileName != "" && !dir.files.Any(f => f.name == fileName))
			{
				RemoteFileEntry file = new RemoteFileEntry(fileName);
				if (fileInfo.TryGetValue(entry, out var info))
				{
					file.Size = info.size;
					file.Date = info.date;
				}
				dir.files.Add(file);
				newfiles?.Add(entry);
			}
		}

		public List<RemoteFileEntry> GetFiles()
		{
			return files;
		}

		public List<RemoteFileEntry> GetSelectedFiles()
		{
			return files.Where(f => f.Selected).ToList();
		}

		public void ClearSelectedFiles()
		{
			foreach (RemoteFileEntry f in files)
			{
				f.Selected = false;
			}
		}

		/// <summary>
		/// Forgets the folder's files and subfolders, so they can be fetched again.
		/// </summary>
		public void ClearEntries()
		{
			files.Clear();
			subDirectories.Clear();
			hasUpdated = false;
		}

		/// <summary>
		/// One tree item per subfolder, each holding its own subfolders, with the folder in Tag.
		/// </summary>
		public List<RadTreeViewItem> GetAsTreeView()
		{
			List<RadTreeViewItem> items = new List<RadTreeViewItem>();
			foreach (RemoteDirectoryEntry d in subDirectories)
			{
				RadTreeViewItem item = new RadTreeViewItem { Header = d.name, Tag = d };
				foreach (RadTreeViewItem child in d.GetAsTreeView())
				{
					item.Items.Add(child);
				}
				items.Add(item);
			}
			return items;
		}

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// A file in a folder of the server's disk, as the file grid shows it.
	/// </summary>
	public class RemoteFileEntry
	{
		public bool Selected { get; set; }
		public string name { get; set; }
		public long Size { get; set; }
		public string Date { get; set; } = "";

		public string Filename
		{
			get { return name; }
		}

		public RemoteFileEntry(string _name)
		{
			name = _name;
		}

		public string GetFullPath(RemoteDirectoryEntry dir)
		{
			return (dir != null ? dir.GetFullPath() : "") + name;
		}
	}
}
