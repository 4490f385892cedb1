/*
 * Shared enums for message-box icons and button styles, and the STYPE kinds. Values are numbered
 * implicitly from 0 in declared order, so inserting a member shifts every later number.
 */
namespace MelvaVex
{
	public enum MessageBoxImage
	{
		Warning,
		Question,
		Information,
		Error,
		None,
	}

	public enum MessageBoxType
	{
		ConfirmationWithYesNo,
		ConfirmationCustom,
		ConfirmationWithYesNoCancel,
		Information,
		Error,
		Warning,
	}

	public enum STYPE
	{
		FIELD,
		DATASET,
		TABLE,
		EMBEDDED,
		INTRINSIC,
		UNKNOWN,
		FIELDFUNC,
		SEGMENTS,
	}
}
