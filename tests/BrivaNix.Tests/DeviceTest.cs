using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BrivaNix;
using Xunit;

// The tests change the console and ZKEM_DEVICE_DIR, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivaNix.Tests
{
    /// <summary>
    /// Each test gets its own folder with a device file at 127.0.0.1:4370, and ZKEM_DEVICE_DIR
    /// pointing at it.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected const String DEVICE = """
            { "CommKey": 0, "SerialNumber": "SN-1", "FirmwareVersion": "FW-2",
              "Options": { "~ZKFPVersion": "10" }, "Clock": null, "DoorOpenSeconds": 0,
              "Users": [
                { "Id": "1", "Name": "Ann", "Password": "123", "Privilege": 0, "Enabled": true,
                  "CardNumber": "4711", "Fingerprints": { "0": "ann-fp0" }, "Face": "ann-face" },
                { "Id": "2", "Name": "Ben", "Password": "", "Privilege": 0, "Enabled": false,
                  "CardNumber": "", "Fingerprints": {}, "Face": "" } ],
              "Logs": [ { "UserId": "2", "VerifyMode": 1, "InOutMode": 1,
                          "Time": "2026-12-01T17:05:12", "WorkCode": 3 } ] }
            """;

        protected readonly String dir = Directory.CreateTempSubdirectory().FullName;

        protected DeviceTest()
        {
            Environment.SetEnvironmentVariable("ZKEM_DEVICE_DIR", dir);
            writeDevice(JsonNode.Parse(DEVICE));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZKEM_DEVICE_DIR", null);
            Directory.Delete(dir, true);
        }

        protected void writeDevice(JsonNode device, String file = "127.0.0.1_4370.json")
        {
            File.WriteAllText(Path.Combine(dir, file), device.ToJsonString());
        }

        protected JsonNode readDevice()
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "127.0.0.1_4370.json")));
        }

        protected JsonNode user(String id)
        {
            return readDevice()["Users"].AsArray().SingleOrDefault(u => (String)u["Id"] == id);
        }

        /// <summary>
        /// Runs the program's entry point with a user's arguments and gives what it printed.
        /// </summary>
        protected static String run(params String[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(ValriRaApi).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs a command against 127.0.0.1 and gives the JSON printed between #{# and #}#.
        /// </summary>
        protected static JsonNode answer(String type, params String[] command)
        {
            String output = run([type, "127.0.0.1", .. command]);
            int start = output.IndexOf("#{#") + 3;
            return JsonNode.Parse(output.Substring(start, output.IndexOf("#}#") - start));
        }
    }
}
