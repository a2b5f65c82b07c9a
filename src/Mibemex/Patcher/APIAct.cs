/*
 * Holds the fixed string names for patcher actions: download, repair, patch, authentication and
 * version detection.
 */
namespace Mibemex.Patcher {
	public class APIAct {
		public const string DOWNLOAD = "download";
		public const string REPAIR = "repair";
		public const string PATCH = "patch";
		public const string AUTHENTICATION = "auth";
		public const string DETECT_VERSION = "detectversion";
		public const string DETECT_VERSION_HASH = "detectversionhash";
	}
}
