/*
 * Result holder with a single public FlashVer field.
 */
using ZennoRix.Tools;

namespace ZennoRix.Flashers {
	public class ResultVersion {
		public FlashVer version;
	}
}
