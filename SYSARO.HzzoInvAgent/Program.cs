using Adriasoft.Common.Primitives;
using SYSARO.HzzoAgentLib;
using SYSARO.HzzoAgentLib.Data;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace SYSARO.HzzoInvAgent
{
	public enum Operation
	{
		Ping,
		Recap,
		Capit,
		Send,
	}

	internal class Program
	{
		/// <summary>
		/// Runs the command line until it finishes, with Ctrl+C turned into a cancellation request
		/// instead of ending the process.
		/// </summary>
		static async Task Main(string[] args)
		{
			using var cancellationSource = new System.Threading.CancellationTokenSource();
			Console.CancelKeyPress += (_, e) =>
			{
				// Setting Cancel keeps the process alive so the running operation can observe the
				// token.
				e.Cancel = true;
				cancellationSource.Cancel();
			};

			await CommandLine.RunAsync(args, cancellationSource.Token);
		}
	}
}
