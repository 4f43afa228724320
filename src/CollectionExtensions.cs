using System.Collections.Generic;

namespace CybeLor.Collections
{
	/// <summary>
	/// Extensions for collections.
	/// </summary>
	public static class CollectionExtensions
	{
		/// <summary>
		/// Check whether given collection contains at least one element or not.
		/// </summary>
		/// <param name="collection">Collection.</param>
		/// <returns>True if <paramref name="collection"/> is not empty.</returns>
		public static bool IsNotEmpty<T>(this ICollection<T> collection) =>
			collection.Count > 0;
	}
}
