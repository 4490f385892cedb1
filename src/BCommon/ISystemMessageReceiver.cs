/*
 * Contract for receiving a typed system notification whose payload is typed only as object.
 */
namespace MelvaVex.BCommon
{
	public interface ISystemMessageReceiver
	{
		public enum MessageType { 
			TEMPLATES_CHANGED,FIELD_ADDED,FIELD_DELETED,TABLE_ADDED,TABLE_DELETED,
		}
		void ProcessSystemMessage(MessageType type, object msgObject);
	}
}
