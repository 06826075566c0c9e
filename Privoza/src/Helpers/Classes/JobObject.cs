using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Privoza.Helpers.Classes
{
	/// <summary>
	/// Holds the child processes of this program and ends those still running when it exits.
	/// </summary>
	public class JobObject
	{
		private readonly List<Process> _processes = new List<Process>();

		public JobObject() {
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => {
				lock (_processes) {
					foreach (Process process in _processes) {
						CodeBlocks.Try(() => {
							if (!process.HasExited) {
								process.Kill();
							}
						});
					}
				}
			};
		}

		public void AddProcess(Process process) {
			lock (_processes) {
				_processes.Add(process);
			}
		}
	}
}
