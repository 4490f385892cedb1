using MongoDB.Bson;

namespace MFProfileControl
{
	/// <summary>
	/// One post-processing step of a report: its name and the step document that is saved under
	/// the report's "postProcess" and sent with its request. owner is the report control it
	/// belongs to.
	/// </summary>
	public class ProcessItem
	{
		public object owner;
		public string name;
		public BsonDocument entry;

		public ProcessItem(object _owner, string _name, BsonDocument _entry)
		{
			owner = _owner;
			name = _name;
			entry = _entry;
		}

		public override string ToString()
		{
			return name;
		}
	}
}
