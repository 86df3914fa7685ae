/*
 * Holds app settings as an SQLite row keyed by a non-null GUID; the columns other than GUID,
 * SAVPhone and NativeLang default to empty, and NativeLang defaults to "en".
 */
using SQLite;


namespace BrimeRel.Models {
	public class ParamInfo {
		[PrimaryKey, NotNull]
		public string GUID { get; set; }
		public string SAVPhone { get; set; }
		public string UserUrls { get; set; } = "";
		public string Traduction { get; set; } = "";
		public string DefaultTraduction { get; set; } = "";
		public string ServerUrl { get; set; } = "";
		public string NativeLang { get; set; } = "en";
		public string DefaultUserUrls { get; set; } = "";

		public ParamInfo() {

		}
	}
}
