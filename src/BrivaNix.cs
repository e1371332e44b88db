/*
 * Wraps a zkemkeeper COM device object so callers can drive one terminal through simple calls that
 * all reuse the same machine number and a stored device type. The type picks between SDK calls
 * that take string user IDs and calls that take numeric IDs. Reads go through the shared userInfo
 * and logInfo objects: a begin-fetch call loads the device data, then each read-next call
 * overwrites that object until it returns false. Connection settings are kept on connect so a
 * reconnect can repeat them.
 */
using System;

namespace BrivaNix
{
    /*
     * ValriRaApi class
     * device function wrapper for easier coding
     * default device type is BioFace, alternatively BW is also supported
     */
    public class ValriRaApi
    {
        /// <summary>
        /// Device type codes kept in type; they choose the SDK branch in every type-dependent
        /// method.
        /// </summary>
        public const int TYPE_BIOFACE = 1;
        public const int TYPE_BW      = 2;

        /// <summary>
        /// One COM instance is created per wrapper and used for every device call.
        /// </summary>
        public zkemkeeper.CZKEMClass dev;
        /// <summary>
        /// Fixed at 1 by the constructor and passed as the machine number to every SDK call.
        /// </summary>
        public int machineNumber;
        /// <summary>
        /// Overwritten by each logReadNext call, so copy values out before the next read.
        /// </summary>
        public LogInfo logInfo;
        /// <summary>
        /// Shared buffer for user reads and fingerprint writes: usersReadNext and userRead fill it,
        /// and userWriteFingerprints writes from it.
        /// </summary>
        public UserInfo userInfo;
        public String ipAddress;
        public int port;
        public int password;
        /// <summary>
        /// Holds TYPE_BIOFACE or TYPE_BW; any other value sends most methods to their fallback
        /// return.
        /// </summary>
        public int type;

        public ValriRaApi()
        {
            dev = new zkemkeeper.CZKEMClass();
            machineNumber = 1;
            logInfo = new LogInfo();
            userInfo = new UserInfo();
        }

        /// <summary>
        /// Stores password and type before connecting, and the assignments inside the Connect_Net
        /// arguments store ip and port, so deviceReconnect can repeat the same settings even if
        /// this attempt fails.
        /// </summary>
        public bool deviceConnect(String ip, int port = 4370, int password = 0, int type = TYPE_BIOFACE)
        {
            this.password = password;
            this.type = type;

            // A zero password skips SetCommPassword and connects without setting one.
            if (password != 0)
                dev.SetCommPassword(password);
            if (dev.Connect_Net(ipAddress = ip, this.port = port) == false)
                return false;

            // Registers for device events only after a successful connect.
            dev.RegEvent(machineNumber, 0xFFFF);
            return true;
        }

        public void deviceDisconnect()
        {
            dev.Disconnect();
        }

        /// <summary>
        /// Needs an earlier deviceConnect call, because it reuses the stored address, port,
        /// password and type.
        /// </summary>
        public bool deviceReconnect()
        {
            deviceDisconnect();
            return deviceConnect(ipAddress, port, password, type);
        }

        public bool deviceEnable(bool value)
        {
            return dev.EnableDevice(machineNumber, value);
        }

        public String deviceGetLastError()
        {
            // Starts at 0 and is filled by the SDK, so the result is the code's digits, such as
            // "0".
            int eCode = 0;
            dev.GetLastError(ref eCode);
            return eCode.ToString();
        }

        public String deviceGetSerialNumber()
        {
            String s;
            // On failure the text "(N/A)" is returned instead of the out value.
            return dev.GetSerialNumber(machineNumber, out s) == false ? "(N/A)" : s;
        }

        public String deviceGetFirmwareVersion()
        {
            String s="";
            return dev.GetFirmwareVersion(machineNumber, ref s) == false ? "(N/A)" : s;
        }

        public String deviceGetFingerprintVersion()
        {
            String s = "";

            // BioFace asks the device and falls back to "0" on failure; BW always reports "9"; any
            // other type returns the empty starting string.
            switch (type)
            {
                case TYPE_BIOFACE:
                    if (dev.GetSysOption(machineNumber, "~ZKFPVersion", out s) == false)
                        s = "0";
                    break;

                case TYPE_BW:
                    s = "9";
                    break;
            }

            return s;
        }

        public bool deviceRefreshUsers()
        {
            return dev.RefreshData(machineNumber);
        }

        public bool deviceDeleteAllUsers()
        {
            // Returns the SDK's success flag and does not refresh any buffered user list.
            return dev.ClearData(machineNumber, 5);
        }

        public bool deviceSyncClock()
        {
            return dev.SetDeviceTime(machineNumber);
        }

        protected int toLocalPrivilege(int value)
        {
            switch (type)
            {
                // BioFace privilege levels pass through unchanged.
                case TYPE_BIOFACE:
                    return value;

                case TYPE_BW:
                    switch (userInfo.userPrivilege)
                    {
                        case 0: return 0;
                        case 2: return 1;
                        case 6: return 2;
                        case 14: return 3;
                    }
                    return 2;
            }

            return 0;
        }

        /// <summary>
        /// Converts a caller privilege to the device value: BioFace keeps it, BW maps 0 to 0, 1 to
        /// 2, 2 to 6 and anything else to 14 (for example 5 or -1 becomes 14), and an unknown type
        /// gives 0.
        /// </summary>
        protected int toRemotePrivilege(int value)
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                    return value;

                case TYPE_BW:
                    switch (value)
                    {
                        case 0: return 0;
                        case 1: return 2;
                        case 2: return 6;
                        default: return 14;
                    }
            }

            return 0;
        }

#region User methods

        /// <summary>
        /// Loads all user IDs and templates into the SDK before usersReadNext is called; it returns
        /// true whatever the two calls report.
        /// </summary>
        public bool usersBeginFetch()
        {
            dev.ReadAllUserID(machineNumber);
            dev.ReadAllTemplate(machineNumber);
            return true;
        }

        /// <summary>
        /// Call repeatedly after usersBeginFetch; each true result overwrites userInfo with the
        /// next user, and false ends the list. Unknown types take the BioFace path.
        /// </summary>
        public bool usersReadNext()
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                default:
                    if (dev.SSR_GetAllUserInfo(machineNumber, out userInfo.userId,
                        out userInfo.userName, out userInfo.userPassword,
                        out userInfo.userPrivilege, out userInfo.userEnabled) == false)
                        return false;
                    userInfo.userPrivilege = toLocalPrivilege(userInfo.userPrivilege);
                    // The card number is read right after each user record and only on the BioFace
                    // path, so a BW read leaves the old card value in userInfo.
                    dev.GetStrCardNumber(out userInfo.userCardNumber);
                    break;

                case TYPE_BW:
                    int id = 0;
                    if (dev.GetAllUserInfo(machineNumber, ref id,
                        ref userInfo.userName, ref userInfo.userPassword,
                        ref userInfo.userPrivilege, ref userInfo.userEnabled) == false)
                        return false;
                    // BW reports numeric IDs, so the ID is turned into a string to match the
                    // BioFace field.
                    userInfo.userId = id.ToString();
                    userInfo.userPrivilege = toLocalPrivilege(userInfo.userPrivilege);
                    break;
            }

            return true;
        }


        public bool userEnable(int userId, bool value)
        {
            // The integer ID becomes a string by concatenation, for example 42 becomes "42".
            return dev.SSR_EnableUser(machineNumber, ""+userId, value);
        }

        public bool userDelete(int userId)
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                    // Success is decided by the first delete only; the result of the second call
                    // is ignored.
                    if (dev.SSR_DeleteEnrollData(machineNumber, ""+userId, 12) == false)
                        return false;
                    dev.SSR_DeleteEnrollDataExt(machineNumber, "" + userId, 12);
                    return true;

                case TYPE_BW:
                    // BW uses the numeric delete call with machineNumber passed twice; an unknown
                    // type falls through to false.
                    return dev.DeleteEnrollData(machineNumber, userId, machineNumber, 12);
            }

            return false;
        }

        public bool userDeletePassword(int userId)
        {
            return dev.DeleteEnrollData(machineNumber, userId, machineNumber, 10);
        }

        public bool userDeleteFingerprints(int userId)
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                    return dev.SSR_DeleteEnrollData(machineNumber, ""+userId, 11);

                case TYPE_BW:
                    return dev.DeleteEnrollData(machineNumber, userId, machineNumber, 11);
            }
            return false;
        }

        public bool userDeleteFace(int userId)
        {
            return dev.DelUserFace(machineNumber, ""+userId, 50);
        }


        /// <summary>
        /// The privilege goes through toRemotePrivilege, so on BW a caller value of 3 is sent as
        /// 14. The card number is written on BioFace only.
        /// </summary>
        public bool userUpdate(String userId, String password, String name, 
            int privilege = 0, bool enabled = true, String cardNumber = "")
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                    // Sets the card number held by the SDK before the user write; BW empties it.
                    dev.SetStrCardNumber(cardNumber);
                    return dev.SSR_SetUserInfo(machineNumber, userId, name, password,
                        toRemotePrivilege(privilege), enabled);

                case TYPE_BW:
                    dev.SetStrCardNumber("");
                    // int.Parse throws FormatException for a non-numeric ID such as "A12", so BW
                    // needs digit-only IDs.
                    return dev.SetUserInfo(machineNumber, int.Parse(userId), name, 
                        password, toRemotePrivilege(privilege), enabled);
            }

            return false;
        }

        /// <summary>
        /// Stores the ID in userInfo first, so it is changed even when the read fails.
        /// </summary>
        public bool userRead(String userId)
        {
            userInfo.userId = userId;
            switch (type)
            {
                case TYPE_BIOFACE:
                default:
                    if (dev.SSR_GetUserInfo(machineNumber, userInfo.userId, 
                        out userInfo.userName, out userInfo.userPassword, 
                        out userInfo.userPrivilege, out userInfo.userEnabled) == false)
                        return false;
                    dev.GetStrCardNumber(out userInfo.userCardNumber);
                    break;

                case TYPE_BW:
                    if (dev.GetUserInfo(machineNumber, int.Parse(userInfo.userId), 
                        ref userInfo.userName, ref userInfo.userPassword, 
                        ref userInfo.userPrivilege, ref userInfo.userEnabled) == false)
                        return false;
                    break;
            }

            // Runs for both types, but only after a successful read.
            userInfo.userPrivilege = toLocalPrivilege(userInfo.userPrivilege);
            return true;
        }

        /// <summary>
        /// Fills fingerprint slots 0 to 9 with the same string-ID call for every device type and
        /// always returns true, even when no slot could be read.
        /// </summary>
        public bool userReadFingerprints(String userId)
        {
            for (int i = 0; i < 10; ++i)
            {
                int length;
                // The returned string is cut to the reported length, so a length of 3 keeps only
                // the first three characters; a failed slot becomes "".
                if (dev.SSR_GetUserTmpStr(machineNumber, userId, i, 
                    out userInfo.fingerprints[i], out length))
                    userInfo.fingerprints[i] = userInfo.fingerprints[i].Substring(0, length);
                else
                    userInfo.fingerprints[i] = "";
            }
            return true;
        }

        public bool userReadFace(String userId)
        {
            // The length filled by the SDK is discarded; only userInfo.face keeps the template.
            int length = 0;
            switch (type)
            {
                case TYPE_BIOFACE:
                    return dev.GetUserFaceStr(machineNumber, userId, 50, 
                        ref userInfo.face, ref length);

                case TYPE_BW:
                    return false;
            }
            return false;
        }


        /// <summary>
        /// Writes all ten slots from userInfo.fingerprints: an empty string deletes a slot and any
        /// other string is written. BioFace passes flag 1 and BW passes 0. The first failure
        /// returns false with earlier slots already changed, and an unknown type writes nothing yet
        /// returns true.
        /// </summary>
        public bool userWriteFingerprints(String userId)
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                    for (int i = 0; i < 10; ++i)
                    {
                        String fingerprint = userInfo.fingerprints[i];
                        if (fingerprint.Length == 0)
                        {
                            if (dev.SSR_DelUserTmpExt(machineNumber, userId, i) == false)
                                return false;
                        }
                        else
                        {
                            if (dev.SetUserTmpExStr(machineNumber, userId, 
                                i, 1, fingerprint) == false)
                                return false;
                        }
                    }
                    break;

                case TYPE_BW:
                    for (int i = 0; i < 10; ++i)
                    {
                        String fingerprint = userInfo.fingerprints[i];
                        if (fingerprint.Length == 0)
                        {
                            if (dev.SSR_DelUserTmpExt(machineNumber, userId, i) == false)
                                return false;
                        }
                        else
                        {
                            if (dev.SetUserTmpExStr(machineNumber, userId, 
                                i, 0, fingerprint) == false)
                                return false;
                        }
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Same empty-means-delete rule as userWriteFingerprints for a single slot index; a null
        /// data string throws when its Length is read.
        /// </summary>
        public bool userWriteFingerprint(String userId, int index, String data)
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                    if (data.Length == 0)
                        return dev.SSR_DelUserTmpExt(machineNumber, userId, index);
                    else
                        return dev.SetUserTmpExStr(machineNumber, userId,
                            index, 1, data);

                case TYPE_BW:
                    if (data.Length == 0)
                        return dev.SSR_DelUserTmpExt(machineNumber, userId, index);
                    else
                        return dev.SetUserTmpExStr(machineNumber, userId,
                            index, 0, data);
            }
            return false;
        }

        /// <summary>
        /// Empty data deletes the face template; otherwise the string length is passed as the
        /// template size. BW and unknown types always return false.
        /// </summary>
        public bool userWriteFace(String userId, String data)
        {
            switch (type)
            {
                case TYPE_BIOFACE:
                    if (data.Length == 0)
                        return dev.DelUserFace(machineNumber, userId, 50);
                    else
                        return dev.SetUserFaceStr(machineNumber, userId, 50, data, data.Length);

                case TYPE_BW:
                    return false;
            }
            return false;
        }
        #endregion

#region Log-fetching methods

        /// <summary>
        /// Must run before logReadNext so the SDK has the attendance records loaded.
        /// </summary>
        public bool logBeginFetch()
        {
            return dev.ReadGeneralLogData(machineNumber);
        }

        /// <summary>
        /// Each true result overwrites every logInfo field with the next record; false ends the
        /// list.
        /// </summary>
        public bool logReadNext()
        {
            return dev.SSR_GetGeneralLogData(machineNumber, out logInfo.logUserId,
                out logInfo.logVerifyMode, out logInfo.logInOutMode,
                out logInfo.logYear, out logInfo.logMonth, out logInfo.logDay,
                out logInfo.logHour, out logInfo.logMinute, out logInfo.logSecond,
                ref logInfo.logWorkCode);
        }

#endregion

#region Port access service methods

        /// <summary>
        /// Any exception from the unlock call ends in false, the same result as a refused unlock.
        /// </summary>
        public bool openDoor(int delay)
        {
            try
            {
                return dev.ACUnlock(machineNumber, delay);
            }
            catch (Exception)
            {
            }
            return false;
        }
#endregion
    }

    public class LogInfo
    {
        public String logUserId;
        public int logVerifyMode;
        public int logInOutMode;
        public int logYear;
        public int logMonth;
        public int logDay;
        public int logHour;
        public int logMinute;
        public int logSecond;
        public int logWorkCode;

        /// <summary>
        /// Starts with an empty user ID and zeroed fields, so they can be read before the first
        /// logReadNext.
        /// </summary>
        public LogInfo()
        {
            logUserId = "";
            logVerifyMode = 0;
            logInOutMode = 0;
            logYear = 0;
            logMonth = 0;
            logDay = 0;
            logHour = 0;
            logMinute = 0;
            logSecond = 0;
            logWorkCode = 0;
        }
    }
}
