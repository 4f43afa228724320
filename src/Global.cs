using System;

namespace CybeLor
{
	/// <summary>
	/// Global functions.
	/// </summary>
	public static class Global
	{
		/// <summary>
		/// Run given function and get its result, or a default value if it throws.
		/// </summary>
		/// <param name="func">Function to run.</param>
		/// <param name="defaultValue">Value to return if <paramref name="func"/> throws.</param>
		/// <returns>Result of <paramref name="func"/>, or <paramref name="defaultValue"/>.</returns>
		public static T RunOrDefault<T>(Func<T> func, T defaultValue)
		{
			try
			{
				return func();
			}
			catch
			{
				return defaultValue;
			}
		}
	}
}
