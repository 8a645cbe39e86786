namespace FlashErrors {
	public enum FlashError {
		/// <summary>
		/// FE_SUCCESS is 0; the other codes follow in order from 1.
		/// </summary>
		FE_SUCCESS = 0,
		FE_NO_ANSWER,
		FE_EXCEPTION,
		FE_WRITE_PREP_FAILED,
		FE_WRONG_CMD_RESPONSE,
		FE_ANOTHER_DEVICE
	}
}
