using Microsoft.Extensions.Logging;

namespace CybeLor.AppSuite
{
	/// <summary>
	/// Application of App Suite.
	/// </summary>
	public interface IAppSuiteApplication : IApplication
	{
		/// <summary>
		/// Get current application, or null if no application has been created yet.
		/// </summary>
		static IAppSuiteApplication? CurrentOrNull { get; internal set; }


		/// <summary>
		/// Get <see cref="ILoggerFactory"/> of application.
		/// </summary>
		ILoggerFactory LoggerFactory { get; }
	}
}
