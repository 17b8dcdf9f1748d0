/*
 * Collects output messages from a Firebird service run, with HandleOutput meant as the output
 * event handler. Blank messages are dropped, the rest are logged and kept in Results in order, and
 * GbakErrors filters out the lines that start with the gbak error prefix.
 */
using Axis.Core.Logging;
using FirebirdSql.Data.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseMaintenance.Private
{
	public class FirebirdOutput
	{
		public FirebirdOutput()
		{
			Results = new List<string>();
		}

		public IEnumerable<string> GbakErrors => Results.Where(IsGbakError);
		public IList<string> Results { get; }

		public void HandleOutput(object sender, ServiceOutputEventArgs e)
		{
			if (String.IsNullOrWhiteSpace(e.Message)) { return; }

			if (IsGbakError(e.Message))
			{
				Log.Warn(e.Message);
			}
			else
			{
				Log.Info(e.Message);
			}

			Results.Add(e.Message);
		}

		private static bool IsGbakError(string result)
		{
			// The prefix must appear at position 0, in any letter case.
			return result.IndexOf("gbak: ERROR:", StringComparison.OrdinalIgnoreCase) == 0;
		}
	}
}
