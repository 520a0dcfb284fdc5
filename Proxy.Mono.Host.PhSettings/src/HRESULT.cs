namespace Proxy.Mono.Host.PhSettings
{
    /// <summary>
    /// The HRESULT values the datasets and the status reporting answer with, and the tests on them.
    /// </summary>
    public static class HRESULT
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_NOT_IMPLEMENTED = unchecked((int)0x80004001);   // E_NOTIMPL
        public const int E_INVALID_ARG = unchecked((int)0x80070057);       // E_INVALIDARG
        public const int E_NOT_FOUND = unchecked((int)0x80070490);         // HRESULT_FROM_WIN32(ERROR_NOT_FOUND)
        public const int E_NO_MORE_RECORDS = unchecked((int)0x80070103);   // HRESULT_FROM_WIN32(ERROR_NO_MORE_ITEMS)

        public static bool SUCCEEDED(int hr)
        {
            return hr >= 0;
        }

        public static bool FAILED(int hr)
        {
            return hr < 0;
        }
    }

    /// <summary>
    /// The same codes as HRESULT, as the license and protocol datasets name them.
    /// </summary>
    public enum PrxErrorCode
    {
        OK = HRESULT.S_OK,
        E_NOTIMPL = HRESULT.E_NOT_IMPLEMENTED,
        E_NOT_FOUND = HRESULT.E_NOT_FOUND
    }
}
