using System;

namespace Valbera.Utils
{
	public static class ProgressExtensions
	{
		/// <summary>
		/// Scales a 0–1 fraction to whole percent by truncation, so 0.5 reports 50.
		/// </summary>
		public static IProgress<float> ToFloatProgress(this IProgress<int> progress)
		{
			return new Progress<float>((value) => progress.Report((int)(value * 100)));
		}
	}
}
