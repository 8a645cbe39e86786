using ZennoRix.Flashers;

namespace FlashErrors {
	// no answer from the device in time
	public class FlasherFailure : FlasherException {
		public FlasherFailure() : base("No answer from the device") {
		}
	}
}
