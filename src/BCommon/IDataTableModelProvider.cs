/*
 * Contract for a source of DataTableModels that can give one model, a count, or every model paired
 * with a name and data set, along with a form title.
 */
using MongoDB.Bson;
using System.Collections.Generic;
using DJServer.BCommon;
namespace MelvaVex.BCommon
{
	internal interface IDataTableModelProvider
	{
		int NumberOfModels();
		DataTableModel GetDataTableModel();
		System.Collections.Generic.List<NamedModel> GetAllDataTableModels();
		string GetFormTitle();
		BsonDocument GetDataSet();

		/// <summary>
		/// Plain holder for one named model; the constructor stores the three references exactly as
		/// given, with no checks.
		/// </summary>
		public class NamedModel
		{
			public string name;
			public DataTableModel model;
			public BsonDocument dataSet;

			public NamedModel(string name, DataTableModel model, BsonDocument dataSet)
			{
				this.name = name;
				this.model = model;
				this.dataSet = dataSet;
			}
		}
	}
}
