/*
 * Contract for a child in a flow of linked controls. It gives its data set as a TargetSet, accepts
 * a secondary filter and calculates. It also exposes its raw ABase and can take its model from
 * one.
 */
using MelvaVex.Proxy;
using System;

namespace MelvaVex.BCommon
{
	public interface IFlowChild
	{
		void ClearSelection();
		TargetSet GetChildDatatSet(bool topMost);
		/// <summary>
		/// Selection and focus callbacks are Action&lt;object&gt;, so the child chooses what object
		/// it passes when it notifies.
		/// </summary>
		void SelectionChangedReceiver(Action<object> childSelectionChanged);
		void SetFocusReceiver(Action<object> childGotFocus);
		void SetSecondayFilter(TargetSet ts);
		void CalculateFlowChild();
		bool IsCalculated();
		ABase GetRawAPI();
		void SetModelFromBaseCall(ABase aBase);
		void SetAsFlowChild();
	}
}
