/*
 * Joins path fragments left to right with Path.Combine, starting from the first fragment; no
 * fragments yields an empty string.
 */
namespace Mibemex.Patcher
{
	public static class PathUtils
	{
		public static string CombineAll(params string[] fragments)
		{
			var combined = "";
			var first = true;
			foreach(var fragment in fragments)
			{
				if(first)
				{
					combined = fragment;
					first = false;
				} else
				{
					// Path.Combine discards earlier parts whenever a later fragment is rooted.
					combined = System.IO.Path.Combine(combined, fragment);
				}
			}
			return combined;
		}
	}
}
