/*
 * Extension helpers for external processes. CreateProcess builds an unstarted Process from a
 * working directory, file name and arguments. RunAsync starts it and returns a task that completes
 * when the process exits.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Controls
{
	public static class ProcessExtensions
	{
		public static Process CreateProcess(this string workingDirectory, string fileName, string arguments)
		{
			return new Process
			{
				StartInfo =
				{
					WorkingDirectory = workingDirectory,
					FileName = fileName,
					Arguments = arguments
				}
			};
		}

		public static Task RunAsync(this Process process)
		{
			var tcs = new TaskCompletionSource<bool>();
			EventHandler handler = null;
			handler = (sender, args) =>
					{
						// The handler removes itself, so the task is completed once.
						process.Exited -= handler;
						tcs.SetResult(true);
					};
			// Raising events is enabled and the handler attached before Start, so an immediate
			// exit is still seen.
			process.EnableRaisingEvents = true;
			process.Exited += handler;
			process.Start();
			return tcs.Task;
		}
	}
}
