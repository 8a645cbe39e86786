/*
 * Result holder with a single public uint offset field that starts at zero.
 */
namespace ZennoRix.Flashers {
	public class ResultWrite {
		public uint next_offset = 0;
	}
}
