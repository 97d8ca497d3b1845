/*
 * Runs the PyramidTool form with the command-line arguments until it closes.
 */
using System;
using System.Windows.Forms;

namespace PyramidTool
{
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Application.Run(new PyramidTool(args));
		}
	}
}
