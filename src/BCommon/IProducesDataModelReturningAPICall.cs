using MelvaVex.Proxy;
using MongoDB.Bson;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MelvaVex.BCommon
{
	/// <summary>
	/// A report control whose result comes from one server request; the request can be rebuilt
	/// from the control and stored with the report definition.
	/// </summary>
	public interface IProducesDataModelReturningAPICall
	{
		string GetTitle();
		ABase GetProxyObject();
		BsonDocument GetControlState();
		string GetDataModelRenderingControlName();
		BitmapSource ImageToClipboard(Rect rect);
		void AddTemplateDefinitions(BsonDocument def);

		/// <summary>
		/// Stores the producer's request, serialized, under "serializedAPI" in a report definition.
		/// A given dataSet replaces the request's own.
		/// </summary>
		static void AttachSerializedAPI(BsonDocument def, IProducesDataModelReturningAPICall producer, BsonDocument dataSet = null)
		{
			ICanSerializeAPI api = producer.GetProxyObject() as ICanSerializeAPI;
			if (api != null)
			{
				BsonDocument serializedAPI = api.Serialize();
				if (serializedAPI != null)
				{
					if (dataSet != null)
					{
						serializedAPI["dataSet"] = dataSet;
					}
					def["serializedAPI"] = serializedAPI;
				}
			}
		}
	}
}
