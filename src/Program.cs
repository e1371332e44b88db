/*
 * Runs one administrative command against a device and reports the outcome as a single JSON object
 * printed between "#{#" and "#}#" markers. Main reads a device type, an address of the form
 * ip[:port][@password] and a command name, connects through ValriRaApi, and dispatches on the
 * command in one switch. Most commands first call deviceEnable(false), then use read calls that
 * fill device.userInfo or device.logInfo, whose fields are copied into JsonElement objects. The
 * "error" field starts at "0" and a failing step replaces it with a code (100 unknown command, 101
 * no connection, 102 a disable, fetch or lookup step, 103 missing parameter, 104 the operation
 * itself) plus an "errormsg" text. Once the switch finishes, the device is re-enabled and
 * disconnected before the JSON is printed.
 */
using System;
using System.IO;

namespace BrivaNix
{
    class Program
    {
        /// <summary>
        /// Runs Main in a multithreaded COM apartment rather than the single-threaded one.
        /// </summary>
        [MTAThread]
        public static void Main(String[] args)
        {
            // Three arguments are the minimum: device type, address and command. Anything shorter
            // prints the usage text as plain text, not JSON, and exits before any connection is
            // made.
            if (args.Length < 3)
            {
                Console.WriteLine(
                    ">> BrivaNix <bioface|bw> <ip>[:port][@password] <command>\n\n" +
                    "Commands:\n\n" +
                    "    get-serial\n" +
                    "    get-firmware-version\n" +
                    "    get-fingerprint-version\n" +
                    "    get-device-info\n" +
                    "    get-users\n" +
                    "    get-user <user_id>\n" +
                    "    get-user-data <user_id>\n" +
                    "    delete-user <user_id>\n" +
                    "    delete-user-password <user_id>\n" +
                    "    delete-user-fingerprints <user_id>\n" +
                    "    delete-user-face <user_id>\n" +
                    "    delete-all-users\n" +
                    "    enable-user <user_id>\n" +
                    "    disable-user <user_id>\n" +
                    "    add-user <user_id> <password> <name>\n" +
                    "    update-user-name <user_id> <name>\n" +
                    "    update-user-password <user_id> <password>\n" +
                    "    update-user-privilege <user_id> <privilege>\n" +
                    "    update-user-fingerprint <user_id> <index> <data>\n" +
                    "    update-user-face <user_id> <data>\n" +
                    "    update-user-data <file>\n" +
                    "    sync-clock\n" +
                    "    get-log\n" +
                    "    open-door\n\n");
                return;
            }

            // Holds the connection and the userInfo and logInfo buffers that its read calls fill,
            // so it must stay alive until the output has been built.
            ValriRaApi device = new ValriRaApi();

            String ip = "";
            // Port used when the address has no ":port" part; the password stays 0 when the
            // address has no "@password" part.
            int port = 4370;
            int password = 0;
            int deviceType = 0;

            // json is the top-level result; jsonData is the array that get-users and get-log fill
            // and attach under "data".
            JsonElement json = new JsonElement(JsonElementType.OBJECT);
            JsonElement jsonData = new JsonElement(JsonElementType.ARRAY);

            // The device type only selects the constant passed to deviceConnect. An unknown type
            // prints a plain error line, not the JSON envelope, and exits before connecting.
            switch (args[0])
            {
                case "bioface": deviceType = ValriRaApi.TYPE_BIOFACE; break;
                case "bw": deviceType = ValriRaApi.TYPE_BW; break;
                default:
                    Console.WriteLine("Error: Invalid device type.");
                    return;
            }
            
            {
                // Drops the device-type argument so that args[0] is the address, args[1] the
                // command and args[2] onward the command parameters. Every later index and length
                // check assumes this shift. Because the length check above ran first, at least two
                // elements remain.
                String[] newArgs = new String[args.Length - 1];
                for (int i = 1; i < args.Length; i++) newArgs[i - 1] = args[i];
                args = newArgs;
            }

            if (args[0].IndexOf(':') != -1)
            {
                String portText = args[0].Substring(args[0].IndexOf(':') + 1);
                ip = args[0].Substring(0, args[0].IndexOf(':'));
                if (portText.IndexOf('@') != -1)
                {
                    ip += portText.Substring(portText.IndexOf('@'));
                    portText = portText.Substring(0, portText.IndexOf('@'));
                }
                // int.Parse has no handler here, so a non-numeric port throws before any JSON is
                // produced.
                port = int.Parse(portText);
            }
            else
            {
                ip = args[0];
            }

            if (ip.IndexOf('@') != -1)
            {
                password = int.Parse(ip.Substring(ip.IndexOf('@') + 1));
                ip = ip.Substring(0, ip.IndexOf('@'));
            }

            // Preset to success, so commands that only add fields report "0" unless a failure
            // branch overwrites it.
            json.setString("error", "0");

            // On a failed connection the JSON is printed right away and Main returns, so the
            // re-enable and disconnect calls at the end are not reached.
            if (!device.deviceConnect(ip, port, password, deviceType))
            {
                json.setString("error", "101");
                json.setString("errormsg", "unable-to-connect");
                Console.WriteLine("#{#" + json.ToString() + "#}#");
                return;
            }

            // Commands are matched exactly as typed and case-sensitively; parameters for each
            // command start at args[2].
            switch (args[1])
            {
                // The plain getters here and in the next two cases run without disabling the
                // device first.
                case "get-serial":
                    json.setString("serial_number", device.deviceGetSerialNumber());
                    break;

                case "get-firmware-version":
                    json.setString("firmware_version", device.deviceGetFirmwareVersion());
                    break;

                case "get-fingerprint-version":
                    json.setString("fingerprint_version", device.deviceGetFingerprintVersion());
                    break;

                // Combines the three getters above into one object with three fields.
                case "get-device-info":
                    json.setString("serial_number", device.deviceGetSerialNumber());
                    json.setString("firmware_version", device.deviceGetFirmwareVersion());
                    json.setString("fingerprint_version", device.deviceGetFingerprintVersion());
                    break;

                case "get-users":
                    // The device is disabled before reading the user list. The same disable-first
                    // step precedes most commands below, and its failure reports 102.
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    // Fetching must be started before usersReadNext is called. If it cannot start,
                    // the command is reported as unavailable and no "data" key is added.
                    if (!device.usersBeginFetch())
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "command-unavailable");
                        break;
                    }
                    // Each successful usersReadNext refills device.userInfo with the next record.
                    // A new JSON object is built per record so that every array entry is a
                    // distinct element. With zero users the loop body never runs and "data" is an
                    // empty array.
                    while (device.usersReadNext())
                    {
                        JsonElement jsonUser = new JsonElement(JsonElementType.OBJECT);
                        // The numeric privilege is written as a JSON number and the enabled flag
                        // as a boolean; the other user fields are written as strings.
                        jsonUser.setString("userId", device.userInfo.userId);
                        jsonUser.setString("userName", device.userInfo.userName);
                        jsonUser.setString("userPassword", device.userInfo.userPassword);
                        jsonUser.setNumber("userPrivilege", device.userInfo.userPrivilege);
                        jsonUser.setString("userCardNumber", device.userInfo.userCardNumber);
                        jsonUser.setBool("userEnabled", device.userInfo.userEnabled);
                        jsonData.add(jsonUser);
                    }
                    json["data"] = jsonData;
                    break;

                // get-user needs the user ID in args[2]. The ID is passed to userRead as a string,
                // without int.Parse.
                case "get-user":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    // A failed lookup is reported with 102 here, while the update commands report
                    // the same failure with 104.
                    if (!device.userRead(args[2]))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-on-userRead");
                        break;
                    }
                    {
                        // Copies the record that userRead just placed in device.userInfo, with the
                        // same field names used by get-users.
                        JsonElement jsonUser = new JsonElement(JsonElementType.OBJECT);
                        jsonUser.setString("userId", device.userInfo.userId);
                        jsonUser.setString("userName", device.userInfo.userName);
                        jsonUser.setString("userPassword", device.userInfo.userPassword);
                        jsonUser.setNumber("userPrivilege", device.userInfo.userPrivilege);
                        jsonUser.setString("userCardNumber", device.userInfo.userCardNumber);
                        jsonUser.setBool("userEnabled", device.userInfo.userEnabled);
                        json["data"] = jsonUser;
                    }
                    break;

                // Same lookup as get-user, plus the fingerprint templates and the face data in the
                // same object.
                case "get-user-data":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userRead(args[2]))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-on-userRead");
                        break;
                    }
                    {
                        JsonElement jsonUser = new JsonElement(JsonElementType.OBJECT);
                        JsonElement jsonFingerprints = new JsonElement(JsonElementType.ARRAY);
                        jsonUser.setString("userId", device.userInfo.userId);
                        jsonUser.setString("userName", device.userInfo.userName);
                        jsonUser.setString("userPassword", device.userInfo.userPassword);
                        jsonUser.setNumber("userPrivilege", device.userInfo.userPrivilege);
                        jsonUser.setString("userCardNumber", device.userInfo.userCardNumber);
                        jsonUser.setBool("userEnabled", device.userInfo.userEnabled);
                        // The "userFingerprints" key is present even when the fingerprints cannot
                        // be read; in that case the array stays empty.
                        jsonUser["userFingerprints"] = jsonFingerprints;
                        // On a successful read the array gets exactly ten entries, one per slot 0
                        // to 9, taken from device.userInfo.fingerprints.
                        if (device.userReadFingerprints(args[2]))
                        {
                            for(int i=0;i<10;i++)
                                jsonFingerprints.add(new JsonElement(device.userInfo.fingerprints[i]));
                        }
                        // A failed face read stores an empty string, so "userFace" is present in
                        // both cases.
                        if(device.userReadFace(args[2]))
                            jsonUser["userFace"] = new JsonElement(device.userInfo.face);
                        else
                            jsonUser["userFace"] = new JsonElement("");
                        json["data"] = jsonUser;
                    }
                    break;

                // Unlike the lookup commands, the delete commands parse the user ID with
                // int.Parse, so a non-numeric ID throws instead of producing a 103 or 104 result.
                case "delete-user":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    // A false result from the device maps to 104; on success "error" is set to "0"
                    // again.
                    if (!device.userDelete(int.Parse(args[2])))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Same flow as delete-user, but only the password of the user is removed.
                case "delete-user-password":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userDeletePassword(int.Parse(args[2])))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Same flow as delete-user, but only the fingerprints of the user are removed.
                case "delete-user-fingerprints":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userDeleteFingerprints(int.Parse(args[2])))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Same flow as delete-user, but only the face data of the user is removed.
                case "delete-user-face":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userDeleteFace(int.Parse(args[2])))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Needs no parameter beyond the command, so there is no 103 check.
                case "delete-all-users":
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.deviceDeleteAllUsers())
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // enable-user and disable-user differ only in the flag passed to userEnable.
                case "enable-user":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userEnable(int.Parse(args[2]), true))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                case "disable-user":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userEnable(int.Parse(args[2]), false))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Needs ID, password and name, so five elements after the shift. The arguments
                // reach userUpdate as ID, password, name, with privilege 0 and the enabled flag
                // set to true, and no card number.
                case "add-user":
                    if (args.Length < 5)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    // userUpdate takes the password before the name, the same order as on the
                    // command line.
                    if (!device.userUpdate(args[2], args[3], args[4], 0, true))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Read-modify-write: the current record is loaded first so that password,
                // privilege, enabled flag and card number are written back unchanged and only the
                // name is replaced.
                case "update-user-name":
                    if (args.Length < 4)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    // If the user cannot be read, nothing is written and 104 is reported.
                    if (!device.userRead(args[2]))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        if (!device.userUpdate(
                                device.userInfo.userId, device.userInfo.userPassword,
                                args[3], device.userInfo.userPrivilege, device.userInfo.userEnabled,
                                device.userInfo.userCardNumber))
                        {
                            json.setString("error", "104");
                            json.setString("errormsg", "unable-to-complete");
                        }
                        else
                        {
                            json.setString("error", "0");
                        }
                    }
                    break;

                // Same read-modify-write pattern, replacing only the password with args[3].
                case "update-user-password":
                    if (args.Length < 4)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userRead(args[2]))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        if (!device.userUpdate(
                                device.userInfo.userId, args[3],
                                device.userInfo.userName, device.userInfo.userPrivilege, device.userInfo.userEnabled,
                                device.userInfo.userCardNumber))
                        {
                            json.setString("error", "104");
                            json.setString("errormsg", "unable-to-complete");
                        }
                        else
                        {
                            json.setString("error", "0");
                        }
                    }
                    break;

                // Same read-modify-write pattern. The new privilege must parse as an int,
                // otherwise int.Parse throws.
                case "update-user-privilege":
                    if (args.Length < 4)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.userRead(args[2]))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        if (!device.userUpdate(
                                device.userInfo.userId, device.userInfo.userPassword,
                                device.userInfo.userName, int.Parse(args[3]), device.userInfo.userEnabled,
                                device.userInfo.userCardNumber))
                        {
                            json.setString("error", "104");
                            json.setString("errormsg", "unable-to-complete");
                        }
                        else
                        {
                            json.setString("error", "0");
                        }
                    }
                    break;

                // Arguments are user ID, slot index and template data, so five elements are needed
                // after the shift.
                case "update-user-fingerprint":
                    if (args.Length < 5)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    // Data starting with "@" is a file path: "@fp.txt" loads the contents of
                    // fp.txt with surrounding whitespace trimmed. Any other value is sent as
                    // given.
                    if (args[4].StartsWith("@")) args[4] = File.ReadAllText(args[4].Substring(1)).Trim();
                    if (!device.userWriteFingerprint(args[2], int.Parse(args[3]), args[4]))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Same "@file" convention as update-user-fingerprint, with the face data in
                // args[3].
                case "update-user-face":
                    if (args.Length < 4)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (args[3].StartsWith("@")) args[3] = File.ReadAllText(args[3].Substring(1)).Trim();
                    if (!device.userWriteFace(args[2], args[3]))
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Applies a whole user record from a text file of 16 lines: 0 user ID, 1 name, 2
                // password, 3 privilege, 4 enabled ("true" or "1", anything else means disabled),
                // 5 to 14 the fingerprint templates for slots 0 to 9, and 15 the face data.
                case "update-user-data":
                    if (args.Length < 3)
                    {
                        json.setString("error", "103");
                        json.setString("errormsg", "parameter-missing");
                        break;
                    }
                    {
                        // Splitting on '\n' and then trimming also removes a trailing '\r' from
                        // CRLF files. A newline after the sixteenth line yields a seventeenth,
                        // empty element, and the count check below then fails.
                        String[] data = File.ReadAllText(args[2]).Split('\n');
                        for (int i = 0; i < data.Length; i++) data[i] = data[i].Trim();
                        // The line count is checked before the device is disabled, so a malformed
                        // file changes nothing on the device.
                        if (data.Length != 16)
                        {
                            json.setString("error", "104");
                            json.setString("errormsg", "require 16 lines of data (received: " + data.Length + ")");
                            break;
                        }

                        if (!device.deviceEnable(false))
                        {
                            json.setString("error", "102");
                            json.setString("errormsg", "error-when-disabling");
                            break;
                        }

                        // The basic details are written first and without a card number. Like
                        // add-user, the password (data[2]) is passed before the name (data[1]).
                        if (!device.userUpdate(
                                data[0], data[2], data[1], int.Parse(data[3]), data[4] == "true" || data[4] == "1"))
                        {
                            json.setString("error", "104");
                            // deviceGetLastError is appended to the message to give the
                            // device-side reason.
                            json.setString("errormsg", "unable to update basic user details: " + device.deviceGetLastError());
                            break;
                        }

                        // The current templates are read after the basic update so that only
                        // changed slots are rewritten. If this read fails, the basic details
                        // written above stay in place.
                        if (!device.userReadFingerprints(data[0]))
                        {
                            json.setString("error", "104");
                            json.setString("errormsg", "unable to read user fingerprints for update");
                            break;
                        }

                        if (!device.userReadFace(data[0])) device.userInfo.face = "";

                        bool updateFingerprintsFailed = false;

                        // Slot i is compared with data[5 + i]; for example, slot 3 is compared
                        // with data[8]. Slots that already match are not written.
                        for (int i = 0; i < 10; i++)
                        {
                            if (device.userInfo.fingerprints[i] != data[5 + i])
                            {
                                // This line goes to the same standard output as the result, which
                                // is one reason callers must locate the JSON by its "#{#" and
                                // "#}#" markers.
                                Console.WriteLine("fingerprint: " + i);

                                if (!device.userWriteFingerprint(data[0], i, data[5 + i]))
                                {
                                    json.setString("error", "104");
                                    json.setString("errormsg", "unable to update fingerprint " + i);
                                    updateFingerprintsFailed = true;
                                    // This break leaves only the for loop. The flag lets the check
                                    // after the loop leave the switch case, so the face step and
                                    // the success code are skipped.
                                    break;
                                }
                            }
                        }

                        if (updateFingerprintsFailed) break;

                        // The face is written only when it differs from what was read, or from the
                        // empty fallback.
                        if (device.userInfo.face != data[15])
                        {
                            if (!device.userWriteFace(data[0], data[15]))
                            {
                                json.setString("error", "104");
                                json.setString("errormsg", "unable to write face");
                                break;
                            }
                        }

                        // Success is set only after every step. Earlier writes are not undone when
                        // a later step fails; for example, if slot 4 fails, the basic details and
                        // any changed slots 0 to 3 are already stored.
                        json.setString("error", "0");
                    }

                    break;

                // Disables the device, then calls deviceSyncClock; a false result maps to 104.
                case "sync-clock":
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.deviceSyncClock())
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    else
                    {
                        json.setString("error", "0");
                    }
                    break;

                // Same fetch pattern as get-users: start the fetch, then call logReadNext until it
                // returns false. Each call refills device.logInfo, which is copied into a new
                // object.
                case "get-log":
                    if (!device.deviceEnable(false))
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "error-when-disabling");
                        break;
                    }
                    if (!device.logBeginFetch())
                    {
                        json.setString("error", "102");
                        json.setString("errormsg", "command-unavailable");
                        break;
                    }
                    while (device.logReadNext())
                    {
                        JsonElement jsonLog = new JsonElement(JsonElementType.OBJECT);
                        jsonLog.setString("logUserId", device.logInfo.logUserId);
                        // The verify mode, in/out mode, work code and the timestamp split into
                        // year, month, day, hour, minute and second are all written as JSON
                        // numbers; only the user ID is a string.
                        jsonLog.setNumber("logVerifyMode", device.logInfo.logVerifyMode);
                        jsonLog.setNumber("logInOutMode", device.logInfo.logInOutMode);
                        jsonLog.setNumber("logYear", device.logInfo.logYear);
                        jsonLog.setNumber("logMonth", device.logInfo.logMonth);
                        jsonLog.setNumber("logDay", device.logInfo.logDay);
                        jsonLog.setNumber("logHour", device.logInfo.logHour);
                        jsonLog.setNumber("logMinute", device.logInfo.logMinute);
                        jsonLog.setNumber("logSecond", device.logInfo.logSecond);
                        jsonLog.setNumber("logWorkCode", device.logInfo.logWorkCode);
                        jsonData.add(jsonLog);
                    }
                    json["data"] = jsonData;
                    break;

                // This is the only device-changing command here that does not call
                // deviceEnable(false) first.
                case "open-door":
                    if (device.openDoor(2))
                    {
                        json.setString("error", "0");
                    }
                    else
                    {
                        json.setString("error", "104");
                        json.setString("errormsg", "unable-to-complete");
                    }
                    break;

                // Unknown commands are only detected after a successful connection, so a bad
                // command name still needs a reachable device to produce 100.
                default:
                    json.setString("error", "100");
                    json.setString("errormsg", "invalid-command");
                    break;
            }

            // Every case of the switch breaks to here, so the device is re-enabled after the
            // disable done by most commands and then disconnected. The return value of
            // deviceEnable is ignored, so it cannot change the reported result.
            device.deviceEnable(true);
            device.deviceDisconnect();

            // The markers let a caller extract the JSON even when other lines, such as the
            // fingerprint progress lines, were printed first.
            Console.WriteLine("#{#" + json.ToString() + "#}#");

        }
    }
}
