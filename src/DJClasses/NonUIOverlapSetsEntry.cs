using MongoDB.Bson;

namespace DJClasses
{
	/// <summary>
	/// One named data set of an overlap request, without the control that shows it.
	/// </summary>
	public class NonUIOverlapSetsEntry
	{
		public string name;
		public BsonDocument targetSet;

		public NonUIOverlapSetsEntry(string _name, BsonDocument _targetSet)
		{
			name = _name;
			targetSet = _targetSet;
		}
	}
}
