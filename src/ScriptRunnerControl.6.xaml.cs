using System;
using System.Windows.Controls;
using System.Windows.Markup;
using BCommon;
using MelvaVex.Proxy;
namespace MelvaVex;

public partial class ScriptRunnerControl : UserControl, IFormControl, IComponentConnector
{
	private sealed partial class ol
	{
		internal void bjq()
		{
			try
			{
				// The id replaces every occurrence of the variable text in the script before it is
				// serialized again.
				ARaw f = new ARaw(BMongoTools.Serialize(((object)bjo.bjn.cpybson).ToString().Replace(bjo.variable, id.ToString() ?? "")));
				f.Execute(bjo.bjn.bji.bjg.bjc.lockcode, bjo.bjn.bji.bjg.bjc.runnersInstanceId);
				f.Succeeded();
			}
			catch
			{
			}
			((System.Windows.Threading.DispatcherObject)bjo.bjn.bji.bjg.bjc).Dispatcher.BeginInvoke((Delegate)(bjp ?? (bjp = UpdateProgress)));
		}

		internal void UpdateProgress()
		{
			try
			{
				// Only raises the shown value: callbacks can run out of order, so a lower id
				// arriving late never overwrites a higher one, and nothing changes once the state
				// is Complete.
				if (bjo.bjn.entry.state != "Complete" && id > bjo.maxxx)
				{
					bjo.maxxx = id;
					bjo.bjn.entry.state = "... " + id;
					// Ticks / 10000 gives milliseconds; 2500 ms elapsed shows as "2.5".
					bjo.bjn.entry.stime = ((double)(DateTime.Now.Ticks / 10000 - bjo.sticks) / 1000.0).ToString("0.##");
				}
			}
			catch
			{
			}
			System.Windows.Input.Mouse.OverrideCursor = null;
		}
	}

	private static class np
	{
		public static System.Windows.Input.MouseButtonEventHandler bhj;
	}
}
