using Microsoft.Extensions.Logging;

namespace CybeLor.AppSuite
{
	/// <summary>
	/// Base class of application of App Suite.
	/// </summary>
	public abstract class AppSuiteApplication : IAppSuiteApplication
	{
		/// <summary>
		/// Initialize new <see cref="AppSuiteApplication"/> instance and make it the current application.
		/// </summary>
		protected AppSuiteApplication() =>
			IAppSuiteApplication.CurrentOrNull = this;


		/// <inheritdoc/>
		public ILoggerFactory LoggerFactory { get; } = new LoggerFactory();
	}
}
