/*
 * Stand-in for the zkemkeeper SDK's CZKEMClass (a Windows COM DLL) and for the attendance terminal
 * behind it, neither of which can be had here. It holds only the members that src/BrivaNix.cs
 * calls. The terminal's memory is the JSON file <ip>_<port>.json in the folder named by the
 * environment variable ZKEM_DEVICE_DIR (the current folder when unset): Connect_Net loads it, each
 * change is written back at once, and reads write nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace zkemkeeper
{
    public class CZKEMClass
    {
        private class User
        {
            public String Id { get; set; } = "";
            public String Name { get; set; } = "";
            public String Password { get; set; } = "";
            public int Privilege { get; set; }
            public bool Enabled { get; set; } = true;
            public String CardNumber { get; set; } = "";
            /// <summary>
            /// Templates by finger slot (0 to 9); a slot that is not here is empty.
            /// </summary>
            public Dictionary<int, String> Fingerprints { get; set; } = new Dictionary<int, String>();
            public String Face { get; set; } = "";
        }

        private class Log
        {
            public String UserId { get; set; } = "";
            public int VerifyMode { get; set; }
            public int InOutMode { get; set; }
            public DateTime Time { get; set; }
            public int WorkCode { get; set; }
        }

        /// <summary>
        /// The device file's contents.
        /// </summary>
        private class Device
        {
            public int CommKey { get; set; }
            public String SerialNumber { get; set; }
            public String FirmwareVersion { get; set; }
            public Dictionary<String, String> Options { get; set; } = new Dictionary<String, String>();
            public DateTime? Clock { get; set; }
            public int DoorOpenSeconds { get; set; }
            public List<User> Users { get; set; } = new List<User>();
            public List<Log> Logs { get; set; } = new List<Log>();
        }

        /// <summary>
        /// Codes kept for GetLastError.
        /// </summary>
        private const int ERROR_NOT_CONNECTED = -1;
        private const int ERROR_NO_SUCH_USER  = -2;
        private const int ERROR_NO_DATA       = -3;
        private const int ERROR_UNSUPPORTED   = -4;

        private static readonly JsonSerializerOptions fileOptions = new JsonSerializerOptions { WriteIndented = true };

        private Device device;
        private String path;
        private int commKey;
        private int lastError;
        private String cardNumber = "";
        private int userCursor;
        private int logCursor;

        private bool fail(int code)
        {
            lastError = code;
            return false;
        }

        private bool connected()
        {
            return device != null || fail(ERROR_NOT_CONNECTED);
        }

        private bool save()
        {
            File.WriteAllText(path, JsonSerializer.Serialize(device, fileOptions));
            return true;
        }

        private User find(String id)
        {
            if (!connected())
                return null;
            User user = device.Users.Find(u => u.Id == id);
            if (user == null)
                fail(ERROR_NO_SUCH_USER);
            return user;
        }

        /// <summary>
        /// The next item of a pass, or null at its end.
        /// </summary>
        private T next<T>(List<T> items, ref int cursor) where T : class
        {
            if (connected() && cursor < items.Count)
                return items[cursor++];
            fail(ERROR_NO_DATA);
            return null;
        }

        private bool present(String value)
        {
            return value != null || fail(ERROR_NO_DATA);
        }

        /// <summary>
        /// Hands out a user's fields; its card is left for GetStrCardNumber.
        /// </summary>
        private bool give(User user, out String name, out String password, out int privilege, out bool enabled)
        {
            cardNumber = user?.CardNumber ?? "";
            name = user?.Name ?? "";
            password = user?.Password ?? "";
            privilege = user?.Privilege ?? 0;
            enabled = user?.Enabled ?? false;
            return user != null;
        }

        private bool giveTemplate(User user, String value, out String data, out int length)
        {
            data = value ?? "";
            length = data.Length;
            return user != null && (length > 0 || fail(ERROR_NO_DATA));
        }

        private bool store(String id, String name, String password, int privilege, bool enabled)
        {
            if (!connected())
                return false;
            User user = device.Users.Find(u => u.Id == id);
            if (user == null)
                device.Users.Add(user = new User { Id = id });
            user.Name = name;
            user.Password = password;
            user.Privilege = privilege;
            user.Enabled = enabled;
            user.CardNumber = cardNumber;
            return save();
        }

        /// <summary>
        /// Changes a user and saves; false when there is no such user.
        /// </summary>
        private bool change(String id, Action<User> edit)
        {
            User user = find(id);
            if (user == null)
                return false;
            edit(user);
            return save();
        }

        private bool deleteEnrollData(String id, int backupNumber)
        {
            User user = find(id);
            if (user == null)
                return false;
            switch (backupNumber)
            {
                case 10: user.Password = ""; break;
                case 11: user.Fingerprints.Clear(); break;
                case 12: device.Users.Remove(user); break;
                default: return fail(ERROR_UNSUPPORTED);
            }
            return save();
        }

#region Connection and device

        public bool SetCommPassword(int commKey)
        {
            this.commKey = commKey;
            return true;
        }

        /// <summary>
        /// False when there is no device file for ip and port, or its CommKey is not the key given.
        /// </summary>
        public bool Connect_Net(String ip, int port)
        {
            device = null;
            path = Path.Combine(Environment.GetEnvironmentVariable("ZKEM_DEVICE_DIR") ?? ".", ip + "_" + port + ".json");
            if (!File.Exists(path))
                return fail(ERROR_NOT_CONNECTED);
            Device loaded = JsonSerializer.Deserialize<Device>(File.ReadAllText(path));
            if (loaded.CommKey != commKey)
                return fail(ERROR_NOT_CONNECTED);
            device = loaded;
            return true;
        }

        public void Disconnect()
        {
            device = null;
        }

        /// <summary>
        /// In the SDK, RegEvent registers for the terminal's real-time events. This stub registers
        /// nothing and only reports whether a device file is loaded.
        /// </summary>
        public bool RegEvent(int machineNumber, int eventMask)
        {
            return connected();
        }

        /// <summary>
        /// In the SDK, EnableDevice with false locks the terminal's own keys and sensors until it
        /// is enabled again. Here the flag is ignored and only the connection is checked.
        /// </summary>
        public bool EnableDevice(int machineNumber, bool enabled)
        {
            return connected();
        }

        public bool RefreshData(int machineNumber)
        {
            return connected();
        }

        public bool GetLastError(ref int errorCode)
        {
            errorCode = lastError;
            return true;
        }

        public bool GetSerialNumber(int machineNumber, out String serialNumber)
        {
            serialNumber = device?.SerialNumber;
            return connected() && present(serialNumber);
        }

        public bool GetFirmwareVersion(int machineNumber, ref String version)
        {
            version = device?.FirmwareVersion;
            return connected() && present(version);
        }

        public bool GetSysOption(int machineNumber, String option, out String value)
        {
            value = null;
            return connected() && (device.Options.TryGetValue(option, out value) || fail(ERROR_NO_DATA));
        }

        public bool SetDeviceTime(int machineNumber)
        {
            if (!connected())
                return false;
            device.Clock = DateTime.Now;
            return save();
        }

        /// <summary>
        /// Flag 5 removes all users; no other flag is known here.
        /// </summary>
        public bool ClearData(int machineNumber, int dataFlag)
        {
            if (!connected())
                return false;
            if (dataFlag != 5)
                return fail(ERROR_UNSUPPORTED);
            device.Users.Clear();
            return save();
        }

        public bool ACUnlock(int machineNumber, int delay)
        {
            if (!connected())
                return false;
            device.DoorOpenSeconds = delay;
            return save();
        }

#endregion

#region Users

        public bool ReadAllUserID(int machineNumber)
        {
            userCursor = 0;
            return connected();
        }

        /// <summary>
        /// In the SDK, ReadAllTemplate reads every template into the PC's buffer. This stub reads
        /// nothing, because each template is looked up in the loaded file when asked for.
        /// </summary>
        public bool ReadAllTemplate(int machineNumber)
        {
            return connected();
        }

        /// <summary>
        /// The next user of the pass.
        /// </summary>
        public bool SSR_GetAllUserInfo(int machineNumber, out String userId, out String name,
            out String password, out int privilege, out bool enabled)
        {
            User user = next(device?.Users, ref userCursor);
            userId = user?.Id ?? "";
            return give(user, out name, out password, out privilege, out enabled);
        }

        public bool GetAllUserInfo(int machineNumber, ref int userId, ref String name,
            ref String password, ref int privilege, ref bool enabled)
        {
            User user = next(device?.Users, ref userCursor);
            userId = user == null ? 0 : int.Parse(user.Id);
            return give(user, out name, out password, out privilege, out enabled);
        }

        public bool SSR_GetUserInfo(int machineNumber, String userId, out String name,
            out String password, out int privilege, out bool enabled)
        {
            return give(find(userId), out name, out password, out privilege, out enabled);
        }

        public bool GetUserInfo(int machineNumber, int userId, ref String name,
            ref String password, ref int privilege, ref bool enabled)
        {
            return give(find(userId.ToString()), out name, out password, out privilege, out enabled);
        }

        public bool SetStrCardNumber(String cardNumber)
        {
            this.cardNumber = cardNumber;
            return true;
        }

        public bool GetStrCardNumber(out String cardNumber)
        {
            cardNumber = this.cardNumber;
            return true;
        }

        /// <summary>
        /// Adds or replaces a user, with the card last given to SetStrCardNumber; its templates
        /// stay.
        /// </summary>
        public bool SSR_SetUserInfo(int machineNumber, String userId, String name, String password,
            int privilege, bool enabled)
        {
            return store(userId, name, password, privilege, enabled);
        }

        public bool SetUserInfo(int machineNumber, int userId, String name, String password,
            int privilege, bool enabled)
        {
            return store(userId.ToString(), name, password, privilege, enabled);
        }

        public bool SSR_EnableUser(int machineNumber, String userId, bool enabled)
        {
            return change(userId, user => user.Enabled = enabled);
        }

        /// <summary>
        /// Backup number 12 removes the user, 11 all its fingerprints and 10 its password.
        /// </summary>
        public bool SSR_DeleteEnrollData(int machineNumber, String userId, int backupNumber)
        {
            return deleteEnrollData(userId, backupNumber);
        }

        public bool SSR_DeleteEnrollDataExt(int machineNumber, String userId, int backupNumber)
        {
            return deleteEnrollData(userId, backupNumber);
        }

        public bool DeleteEnrollData(int machineNumber, int userId, int enrollMachineNumber, int backupNumber)
        {
            return deleteEnrollData(userId.ToString(), backupNumber);
        }

#endregion

#region Templates

        /// <summary>
        /// False when the slot is empty.
        /// </summary>
        public bool SSR_GetUserTmpStr(int machineNumber, String userId, int fingerIndex,
            out String template, out int length)
        {
            User user = find(userId);
            String value = null;
            user?.Fingerprints.TryGetValue(fingerIndex, out value);
            return giveTemplate(user, value, out template, out length);
        }

        /// <summary>
        /// The flag is ignored here. The SDK uses it to mark a template as valid or duress.
        /// </summary>
        public bool SetUserTmpExStr(int machineNumber, String userId, int fingerIndex, int flag,
            String template)
        {
            return change(userId, user => user.Fingerprints[fingerIndex] = template);
        }

        public bool SSR_DelUserTmpExt(int machineNumber, String userId, int fingerIndex)
        {
            return change(userId, user => user.Fingerprints.Remove(fingerIndex));
        }

        /// <summary>
        /// False when the user has no face.
        /// </summary>
        public bool GetUserFaceStr(int machineNumber, String userId, int faceIndex,
            ref String face, ref int length)
        {
            User user = find(userId);
            return giveTemplate(user, user?.Face, out face, out length);
        }

        public bool SetUserFaceStr(int machineNumber, String userId, int faceIndex, String face,
            int length)
        {
            return change(userId, user => user.Face = face);
        }

        public bool DelUserFace(int machineNumber, String userId, int faceIndex)
        {
            return SetUserFaceStr(machineNumber, userId, faceIndex, "", 0);
        }

#endregion

#region Logs

        public bool ReadGeneralLogData(int machineNumber)
        {
            logCursor = 0;
            return connected();
        }

        /// <summary>
        /// The next record of the pass, its time split into parts.
        /// </summary>
        public bool SSR_GetGeneralLogData(int machineNumber, out String userId, out int verifyMode,
            out int inOutMode, out int year, out int month, out int day, out int hour,
            out int minute, out int second, ref int workCode)
        {
            Log log = next(device?.Logs, ref logCursor);
            DateTime time = log?.Time ?? DateTime.MinValue;
            userId = log?.UserId ?? "";
            verifyMode = log?.VerifyMode ?? 0;
            inOutMode = log?.InOutMode ?? 0;
            year = time.Year;
            month = time.Month;
            day = time.Day;
            hour = time.Hour;
            minute = time.Minute;
            second = time.Second;
            workCode = log?.WorkCode ?? workCode;
            return log != null;
        }

#endregion
    }
}
