/*
 * Keeps one mouse-button handler in a static nested class, so every ScriptRunnerControl instance
 * shares it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Markup;
using BCommon;
using MelvaVex.Proxy;
namespace MelvaVex;

public partial class ScriptRunnerControl : UserControl, IFormControl, IComponentConnector
{
	private static class np
	{
		/// <summary>
		/// Static fields start as null, so this holds no handler until something assigns one.
		/// </summary>
		public static System.Windows.Input.MouseButtonEventHandler bhj;
	}
}
