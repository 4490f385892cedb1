using System.Collections.Generic;

namespace MelvaVex
{
	/// <summary>
	/// A saved search: its name, what it searches (discrete values, names, metadata,
	/// descriptions), whether "all" means the whole universe, and its word lists.
	/// </summary>
	public class SearchItem
	{
		public string name = "";
		public bool searchDiscrete;
		public bool searchNames;
		public bool searchMetadata;
		public bool searchDescriptions;
		public bool allIsUniverse;
		public List<string> all = new List<string>();
		public List<string> any = new List<string>();
	}
}
