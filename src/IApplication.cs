namespace CybeLor
{
	/// <summary>
	/// Application.
	/// </summary>
	public interface IApplication
	{ }
}
