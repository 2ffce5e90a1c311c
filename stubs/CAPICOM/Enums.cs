// Stand-in for the CAPICOM COM library's enums (normally its interop assembly): the names and values
// that src/ uses.
namespace CAPICOM
{
    public enum CAPICOM_STORE_LOCATION
    {
        CAPICOM_LOCAL_MACHINE_STORE = 1,
        CAPICOM_CURRENT_USER_STORE = 2
    }

    public enum CAPICOM_STORE_OPEN_MODE
    {
        CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED = 2
    }

    public enum CAPICOM_ENCODING_TYPE
    {
        CAPICOM_ENCODE_BASE64 = 0
    }

    public enum CAPICOM_KEY_SPEC
    {
        CAPICOM_KEY_SPEC_KEYEXCHANGE = 1,
        CAPICOM_KEY_SPEC_SIGNATURE = 2
    }

    [System.Flags]
    public enum CAPICOM_CHECK_FLAG
    {
        CAPICOM_CHECK_NONE = 0,
        CAPICOM_CHECK_TRUSTED_ROOT = 1,
        CAPICOM_CHECK_TIME_VALIDITY = 2,
        CAPICOM_CHECK_SIGNATURE_VALIDITY = 4,
        CAPICOM_CHECK_ONLINE_REVOCATION_STATUS = 8,
        CAPICOM_CHECK_OFFLINE_REVOCATION_STATUS = 16,
        CAPICOM_CHECK_COMPLETE_CHAIN = 32
    }
}
