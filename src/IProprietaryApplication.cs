namespace CybeLor.AppSuite
{
	/// <summary>
	/// Proprietary application.
	/// </summary>
	public interface IProprietaryApplication : IApplication
	{ }
}
