/*
 * Result codes; values after NOERR number on from 1 to 4.
 */
namespace DataManAdam.Enumerations
{
    public enum ADAM_RES_CODE : uint
    {
        NOERR = 0,
        ERR_NETWORK,
        ERR_LOGIN_PW,
        ERR_LOGIN_ID,
        ERR_DEVICE_MODEL_MISMATCH,
    }
}
