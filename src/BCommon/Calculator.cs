/*
 * Declares CalculateDelegate, a callback signature with no parameters and no return value; the
 * file holds no other code.
 */
using DJServer;
using Microsoft.VisualBasic.Devices;
using MongoDB.Bson;
using Parquet;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using MelvaVex.BCommon;
using DJServer.BCommon;
using MongoDB.Driver;
using Parquet.Schema;
using MelvaVex.Proxy;
using System.Windows.Threading;
using MelvaVex.StyleableWindow;
using JWT;
using MelvaVex.CustomControls;
using ClosedXML.Excel;
using System.Windows.Controls.Primitives;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace MelvaVex.BCommon
{
	/// <summary>
	/// Any method with no arguments and a void return matches, so a handler must read whatever
	/// state it needs on its own.
	/// </summary>
	public delegate void CalculateDelegate();

}
