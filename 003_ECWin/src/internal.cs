/*
 * Declares the shared enumerations for the ECWin namespace: device article numbers, save-support
 * flags, meter medium codes, firmware kinds, OEM identifiers, and dialog button and severity
 * choices. The file holds only constants and no behaviour.
 */
namespace ECWin
{
    #region REFRESH

    internal enum ARTICLENUMBER
    {
        ENERGYCAM_DEFAULT = 0,
        ENERGYCAM_RF = 1000,
        ENERGYCAM = 1003,
        ENERGYCAM_RFEXT = 1010,
        ENERGYCAM_DL = 1011,
        ENERGYCAM2_RF = 1200,
        ENERGYCAM2 = 1203,
        ENERGYCAM2_RFEXT = 1210,
        ENERGYCAM2_DL = 1211,
        ENERGYCAM2_RF_60S = 1250,

        ENERGYCAM2_RF_45 = 1300,
        ENERGYCAM2_45 = 1303,
        ENERGYCAM2_RFEXT_45 = 1310,
        ENERGYCAM2_DL_45 = 1311,
        
        ENERGYCAM_RF_JALBETIX = 4010,
        ENERGYCAM_RFEXT_JALBETIX = 4011,
        ENERGYCAM2_RF_JALBETIX = 4015,

        ENERGYCAM_RF_TALDEZA = 4020,
        ENERGYCAM_RFEXT_TALDEZA = 4021,
        ENERGYCAM2_RF_TALDEZA = 4025,

        ENERGYCAM2_RF_OBLERO = 4035,
    }

    /// <summary>
    /// The values are distinct bits, so several supports can be OR-ed into one value; for example,
    /// SUPPORT_SAVEREADING | SUPPORT_SAVECONFIG gives 5.
    /// </summary>
    public enum SASUPPORT
    {
        SUPPORT_DEFAULT = 0,
        SUPPORT_SAVEREADING = 1,
        SUPPORT_SAVEBMP = 2,
        SUPPORT_SAVECONFIG = 4,
    }

    public enum WMBUS_DEV_TYPE
    {
        csWMBUS_DEV_TYPE_OIL = 1,
        csWMBUS_DEV_TYPE_ELECTRICITY = 2,
        csWMBUS_DEV_TYPE_GAS = 3,
        csWMBUS_DEV_TYPE_HEAT = 4,
        csWMBUS_DEV_TYPE_STEAM = 5,
        csWMBUS_DEV_TYPE_WARM_WATER = 6,
        csWMBUS_DEV_TYPE_WATER = 7,
        csWMBUS_DEV_TYPE_UNKNOWN = 15,
    };

    public enum SAFIRMWARE
    {
      T2,
      S2,
      Q2
    }

    public enum SAOEMCOMPANY
    {
        /// <summary>
        /// This member takes the implicit value 0, and the following members step up by 0x100.
        /// </summary>
        OEM_PELLELIO,
        OEM_RWESMARTHOME= 0x00000100,
        OEM_QSCQLOUD    = 0x00000200,
        OEM_ENBWCAH     = 0x00000300,
    }


    #endregion

    #region DIALOG

    internal enum DialogButtons
    {
        /// <summary>
        /// No member equals 0, so a default-initialised value matches neither name.
        /// </summary>
        YESNO = 1,
        OKCANCEL = 2
    }

    internal enum DialogLevel
    {
        /// <summary>
        /// These levels start at 1, so default(DialogLevel) is not a named level.
        /// </summary>
        ERROR = 1,
        INFO = 2,
        WARNING = 3
    }

    #endregion
}
