namespace RUISDK_5_6_0
{
    /**
	 * Result code of every public call. The values are the int status codes the native library
	 * returns; success is 0.
	 */
    public enum RUIResult
    {
        RUI_RESULT_SUCCESS = 0,
        RUI_RESULT_INVALID_PARAMETER = -1,
        RUI_RESULT_INVALID_STATE = -2,
        RUI_RESULT_INVALID_SESSION = -3,
        RUI_RESULT_NO_REACHOUT = -4,
        RUI_RESULT_CONNECTION_FAILED = -5,
        RUI_RESULT_OPTED_OUT = -6
    }

    /**
	 * State of the native instance, as returned by GetState.
	 */
    public enum RUIState
    {
        RUI_STATE_CREATED = 0,
        RUI_STATE_CONFIGURED = 1,
        RUI_STATE_RUNNING = 2,
        RUI_STATE_STOPPED = 3
    }
}
