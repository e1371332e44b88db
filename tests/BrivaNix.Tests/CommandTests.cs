/*
 * Runs command lines through the program and checks the printed JSON answer, and for commands that
 * write, the device file afterwards. Most tests run for both device types because they differ: bw
 * answers with no card number or face, stores privileges under other numbers and refuses face
 * updates. The error codes seen here are 100 for an unknown command, 101 when connecting fails,
 * 102 when get-user finds no user, 103 for a missing parameter and 104 when a device call fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace BrivaNix.Tests
{
    /// <summary>
    /// The commands, run through Program.Main as a user runs them.
    /// </summary>
    public class CommandTests : DeviceTest
    {
        [Fact]
        public void fewerThanThreeArgumentsPrintUsage()
        {
            // Only two arguments, with no command, so the program prints its usage text and does
            // not answer in JSON.
            String output = run("bioface", "127.0.0.1");
            Assert.StartsWith(">> BrivaNix <bioface|bw> <ip>[:port][@password] <command>", output);
            Assert.Contains("update-user-data <file>", output);
            Assert.Contains("open-door", output);
        }

        [Fact]
        public void unknownDeviceTypeIsRefused()
        {
            // A device type other than bioface or bw gets a plain text error, not a JSON answer.
            Assert.Equal("Error: Invalid device type.", run("zk", "127.0.0.1", "get-serial").Trim());
        }

        [Fact]
        public void connectsWithPortAndPassword()
        {
            JsonNode device = JsonNode.Parse(DEVICE);
            device["CommKey"] = 1234;
            writeDevice(device, "127.0.0.1_4371.json");

            Assert.Equal("#{#{\"error\":\"0\",\"serial_number\":\"SN-1\"}#}#",
                run("bioface", "127.0.0.1:4371@1234", "get-serial").Trim());
            // A wrong key, no key, and a port with no device; "error" keeps its place when it changes.
            foreach (String address in new[] { "127.0.0.1:4371@99", "127.0.0.1:4371", "127.0.0.1:4372@1234" })
                Assert.Equal("#{#{\"error\":\"101\",\"errormsg\":\"unable-to-connect\"}#}#",
                    run("bioface", address, "get-serial").Trim());
        }

        [Fact]
        public void getSerialAnswersNotAvailableWhenAbsent()
        {
            // After the first answer the serial number is set to null in the file, and "(N/A)"
            // stands in for it.
            Assert.Equal("SN-1", (String)answer("bioface", "get-serial")["serial_number"]);
            JsonNode device = readDevice();
            device["SerialNumber"] = null;
            writeDevice(device);
            Assert.Equal("(N/A)", (String)answer("bioface", "get-serial")["serial_number"]);
        }

        [Fact]
        public void getFirmwareVersion()
        {
            Assert.Equal("FW-2", (String)answer("bioface", "get-firmware-version")["firmware_version"]);
        }

        [Theory]
        [InlineData("bioface", true, "10")]
        [InlineData("bioface", false, "0")]
        [InlineData("bw", true, "9")]
        public void getFingerprintVersion(String type, bool hasOption, String expected)
        {
            // With the options emptied, bioface reports "0". With the options in place bioface
            // reports "10", and bw reports "9" from the same device file.
            if (!hasOption)
            {
                JsonNode device = readDevice();
                device["Options"] = new JsonObject();
                writeDevice(device);
            }
            Assert.Equal(expected, (String)answer(type, "get-fingerprint-version")["fingerprint_version"]);
        }

        [Fact]
        public void getDeviceInfo()
        {
            // Compared as a whole string, so the key order is checked too: error first, then the
            // three values in the order they are set.
            Assert.Equal("{\"error\":\"0\",\"serial_number\":\"SN-1\",\"firmware_version\":\"FW-2\",\"fingerprint_version\":\"10\"}",
                answer("bioface", "get-device-info").ToJsonString());
        }

        [Theory]
        [InlineData("bioface", "4711")]
        [InlineData("bw", "")]
        public void getUsersListsEveryUser(String type, String annCard)
        {
            JsonArray users = answer(type, "get-users")["data"].AsArray();
            Assert.Equal(new[] { "1", "2" }, users.Select(u => (String)u["userId"]));
            Assert.Equal("Ann", (String)users[0]["userName"]);
            Assert.Equal("123", (String)users[0]["userPassword"]);
            // For the same user, bioface reports card 4711 and bw reports an empty card, so the bw
            // path does not read the card.
            Assert.Equal(annCard, (String)users[0]["userCardNumber"]);
            Assert.False((bool)users[1]["userEnabled"]);
        }

        [Theory]
        [InlineData("bioface")]
        [InlineData("bw")]
        public void getUserReadsOneUser(String type)
        {
            JsonNode data = answer(type, "get-user", "2")["data"];
            Assert.Equal("Ben", (String)data["userName"]);
            Assert.False((bool)data["userEnabled"]);

            JsonNode unknown = answer(type, "get-user", "9");
            // An unknown user on get-user gives 102 with its own message, while other commands on
            // an unknown user give 104.
            Assert.Equal("102", (String)unknown["error"]);
            Assert.Equal("error-on-userRead", (String)unknown["errormsg"]);
        }

        [Theory]
        [InlineData("bioface", "ann-face")]
        [InlineData("bw", "")]
        public void getUserDataAddsTemplates(String type, String face)
        {
            JsonNode data = answer(type, "get-user-data", "1")["data"];
            Assert.Equal("Ann", (String)data["userName"]);
            // There are always ten fingerprint entries, and empty slots come back as empty
            // strings. Only slot 0 of user 1 holds a template.
            Assert.Equal(new[] { "ann-fp0", "", "", "", "", "", "", "", "", "" },
                data["userFingerprints"].AsArray().Select(f => (String)f));
            Assert.Equal(face, (String)data["userFace"]);
        }

        [Theory]
        [InlineData("bioface")]
        [InlineData("bw")]
        public void deleteUser(String type)
        {
            Assert.Equal("0", (String)answer(type, "delete-user", "1")["error"]);
            Assert.Null(user("1"));
            Assert.NotNull(user("2"));
        }

        [Fact]
        public void deleteUserPassword()
        {
            Assert.Equal("0", (String)answer("bw", "delete-user-password", "1")["error"]);
            // Only the password is cleared. The name stays, as the stub's backup number 10 shows.
            Assert.Equal("", (String)user("1")["Password"]);
            Assert.Equal("Ann", (String)user("1")["Name"]);
        }

        [Theory]
        [InlineData("bioface")]
        [InlineData("bw")]
        public void deleteUserFingerprints(String type)
        {
            Assert.Equal("0", (String)answer(type, "delete-user-fingerprints", "1")["error"]);
            // The Fingerprints object is empty afterwards, for both types, which is what the
            // stub's backup number 11 does.
            Assert.Empty(user("1")["Fingerprints"].AsObject());
        }

        [Fact]
        public void deleteUserFace()
        {
            Assert.Equal("0", (String)answer("bioface", "delete-user-face", "1")["error"]);
            Assert.Equal("", (String)user("1")["Face"]);
        }

        [Fact]
        public void deleteAllUsers()
        {
            Assert.Equal("0", (String)answer("bioface", "delete-all-users")["error"]);
            // Every user is gone from the device file, which is the stub's ClearData with flag 5.
            Assert.Empty(readDevice()["Users"].AsArray());
        }

        [Fact]
        public void enableAndDisableUser()
        {
            // User 2 starts disabled, so enabling it first and then disabling it shows both
            // changes.
            Assert.Equal("0", (String)answer("bioface", "enable-user", "2")["error"]);
            Assert.True((bool)user("2")["Enabled"]);
            Assert.Equal("0", (String)answer("bioface", "disable-user", "2")["error"]);
            Assert.False((bool)user("2")["Enabled"]);
        }

        [Theory]
        [InlineData("bioface")]
        [InlineData("bw")]
        public void addUser(String type)
        {
            // The arguments are id, password, then name, so "999" is the password. The privilege
            // comes back as 0 and the user as enabled.
            Assert.Equal("0", (String)answer(type, "add-user", "5", "999", "Eve")["error"]);
            JsonNode data = answer(type, "get-user", "5")["data"];
            Assert.Equal("Eve", (String)data["userName"]);
            Assert.Equal("999", (String)data["userPassword"]);
            Assert.Equal(0, (int)data["userPrivilege"]);
            Assert.True((bool)data["userEnabled"]);
        }

        [Theory]
        [InlineData("bioface", "4711")]
        [InlineData("bw", "")]
        public void updateUserNameKeepsTheRest(String type, String card)
        {
            // The privilege is raised to 1 first so the test can see that renaming keeps it. The
            // password, card and enabled flag must also survive.
            answer(type, "update-user-privilege", "1", "1");
            Assert.Equal("0", (String)answer(type, "update-user-name", "1", "Anna")["error"]);
            JsonNode data = answer(type, "get-user", "1")["data"];
            Assert.Equal("Anna", (String)data["userName"]);
            Assert.Equal("123", (String)data["userPassword"]);
            Assert.Equal(1, (int)data["userPrivilege"]);
            Assert.Equal(card, (String)data["userCardNumber"]);
            Assert.True((bool)data["userEnabled"]);
        }

        [Theory]
        [InlineData("bioface")]
        [InlineData("bw")]
        public void updateUserPasswordKeepsTheRest(String type)
        {
            // The new password must not reset the other fields, including user 2's disabled state.
            Assert.Equal("0", (String)answer(type, "update-user-password", "2", "777")["error"]);
            JsonNode data = answer(type, "get-user", "2")["data"];
            Assert.Equal("777", (String)data["userPassword"]);
            Assert.Equal("Ben", (String)data["userName"]);
            Assert.False((bool)data["userEnabled"]);
        }

        [Theory]
        [InlineData("bioface", 2, 2)]
        [InlineData("bw", 1, 2)]
        [InlineData("bw", 3, 14)]
        public void updateUserPrivilegeReadsBackTheSame(String type, int privilege, int stored)
        {
            // Each row gives the privilege sent, the number stored and the number read back. For
            // bw, 1 is stored as 2 and 3 as 14, and both get-user and get-users map them back, so
            // the answer matches what was sent. Bioface stores 2 as 2.
            Assert.Equal("0", (String)answer(type, "update-user-privilege", "1", "" + privilege)["error"]);
            Assert.Equal(stored, (int)user("1")["Privilege"]);
            Assert.Equal(privilege, (int)answer(type, "get-user", "1")["data"]["userPrivilege"]);
            Assert.Equal(privilege, (int)answer(type, "get-users")["data"][0]["userPrivilege"]);
        }

        [Theory]
        [InlineData("bioface")]
        [InlineData("bw")]
        public void updateUserFingerprintWritesOrEmptiesASlot(String type)
        {
            String file = Path.Combine(dir, "fp.txt");
            File.WriteAllText(file, "from-file\n");
            // A value that starts with "@" names a file to read the template from, and the
            // trailing newline is dropped, so slot 3 holds "from-file". An empty value then
            // empties slot 0, which leaves only slot 3.
            Assert.Equal("0", (String)answer(type, "update-user-fingerprint", "1", "3", "@" + file)["error"]);
            Assert.Equal("0", (String)answer(type, "update-user-fingerprint", "1", "0", "")["error"]);
            Assert.Equal("{\"3\":\"from-file\"}", user("1")["Fingerprints"].ToJsonString());
        }

        [Theory]
        [InlineData("bioface", "0", "new-face")]
        [InlineData("bw", "104", "ann-face")]
        public void updateUserFace(String type, String error, String face)
        {
            // Bioface stores the new face. Bw answers 104, and the face that was already there is
            // left as it was.
            Assert.Equal(error, (String)answer(type, "update-user-face", "1", "new-face")["error"]);
            Assert.Equal(face, (String)user("1")["Face"]);
        }

        [Theory]
        [InlineData("bioface", "new-face")]
        [InlineData("bw", "")]
        public void updateUserDataWritesTheWholeUser(String type, String face)
        {
            String file = Path.Combine(dir, "user.txt");
            // The sixteen lines are the id, name, password, privilege and enabled flag, then the
            // ten fingerprint slots from 0 to 9, then the face. With bw the face line is not kept,
            // so the user reads back with an empty face.
            File.WriteAllText(file, String.Join("\n", "7", "Gus", "42", "1", "true", "f0", "", "f2", "", "", "", "", "", "", "f9", face));
            Assert.Equal("0", (String)answer(type, "update-user-data", file)["error"]);

            JsonNode data = answer(type, "get-user-data", "7")["data"];
            Assert.Equal("Gus", (String)data["userName"]);
            Assert.Equal("42", (String)data["userPassword"]);
            Assert.Equal(1, (int)data["userPrivilege"]);
            Assert.True((bool)data["userEnabled"]);
            Assert.Equal(new[] { "f0", "", "f2", "", "", "", "", "", "", "f9" },
                data["userFingerprints"].AsArray().Select(f => (String)f));
            Assert.Equal(face, (String)data["userFace"]);
        }

        [Fact]
        public void updateUserDataNeedsSixteenLines()
        {
            String file = Path.Combine(dir, "user.txt");
            // Three lines are not enough, so the command fails with 104 and the count received,
            // and no user 7 is created.
            File.WriteAllText(file, "7\nGus\n42");
            JsonNode result = answer("bioface", "update-user-data", file);
            Assert.Equal("104", (String)result["error"]);
            Assert.Equal("require 16 lines of data (received: 3)", (String)result["errormsg"]);
            Assert.Null(user("7"));
        }

        [Fact]
        public void syncClockSetsTheDeviceTime()
        {
            Assert.Equal("0", (String)answer("bioface", "sync-clock")["error"]);
            DateTime clock = (DateTime)readDevice()["Clock"];
            // The stub stamps the clock with the local time when the command runs, so a sixty
            // second window allows for a slow run.
            Assert.InRange((DateTime.Now - clock).TotalSeconds, 0, 60);
        }

        [Fact]
        public void getLogSplitsTheTime()
        {
            // The log fields come out as JSON numbers, unlike "error", which is a string. The
            // stub's time is split into year, month, day, hour, minute and second.
            Assert.Equal("[{\"logUserId\":\"2\",\"logVerifyMode\":1,\"logInOutMode\":1,\"logYear\":2026,\"logMonth\":12," +
                "\"logDay\":1,\"logHour\":17,\"logMinute\":5,\"logSecond\":12,\"logWorkCode\":3}]",
                answer("bioface", "get-log")["data"].ToJsonString());
        }

        [Fact]
        public void openDoorForTwoSeconds()
        {
            Assert.Equal("0", (String)answer("bioface", "open-door")["error"]);
            // The stub stores the delay passed to ACUnlock, so 2 is the delay the open-door
            // command sends.
            Assert.Equal(2, (int)readDevice()["DoorOpenSeconds"]);
        }

        [Fact]
        public void unknownCommandIsInvalid()
        {
            JsonNode result = answer("bioface", "frobnicate");
            Assert.Equal("100", (String)result["error"]);
            Assert.Equal("invalid-command", (String)result["errormsg"]);
        }

        [Fact]
        public void missingParameter()
        {
            JsonNode result = answer("bioface", "get-user");
            Assert.Equal("103", (String)result["error"]);
            Assert.Equal("parameter-missing", (String)result["errormsg"]);
        }

        [Theory]
        [InlineData("delete-user", "9")]
        [InlineData("enable-user", "9")]
        [InlineData("update-user-name", "9", "X")]
        [InlineData("update-user-fingerprint", "9", "0", "fp")]
        public void commandsOnAnUnknownUserFail(params String[] command)
        {
            JsonNode result = answer("bioface", command);
            Assert.Equal("104", (String)result["error"]);
            Assert.Equal("unable-to-complete", (String)result["errormsg"]);
            // User 9 is still missing afterwards. So update-user-name checks for the user first,
            // even though the stub's SSR_SetUserInfo would add an unknown id.
            Assert.Null(user("9"));
        }

        [Fact]
        public void answersEscapeQuotesBackslashesAndControlCharacters()
        {
            String name = "Jo \"Q\" \\ \t é";
            answer("bioface", "update-user-name", "1", name);
            String output = run("bioface", "127.0.0.1", "get-user", "1");
            // The quote, the backslash and the tab are escaped, and the é stays as it is, because
            // JsonElement.quote uses relaxed escaping.
            Assert.Contains("\"userName\":\"Jo \\\"Q\\\" \\\\ \\t é\"", output);
        }
    }
}
