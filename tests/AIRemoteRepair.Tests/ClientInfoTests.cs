/*
 * Checks that ClientInfo.Load reads the JSON file at Paths.PublicInfo. Fields present in the file
 * are filled in, and missing fields or unparsable text keep the built-in defaults. FormTests
 * reuses WithClientInfo to set the same file around each of its tests.
 */
using System;
using System.IO;
using Xunit;

namespace AIRemoteRepair.Tests
{
    public class ClientInfoTests
    {
        // Writes json to Paths.PublicInfo while body runs, then puts back what was there.
        internal static void WithClientInfo(string json, Action body)
        {
            string path = Paths.PublicInfo;
            // A missing file is recorded as null, so the finally block deletes the test file
            // instead of writing back an empty one.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
            try { body(); }
            finally { if (saved != null) File.WriteAllText(path, saved); else File.Delete(path); }
        }

        [Fact]
        public void LoadReadsFieldsAndKeepsDefaults()
        {
            WithClientInfo("{\"ProductName\":\"小幫手\",\"VendorName\":\"V\",\"JobId\":\"J-1\",\"Account\":\"a@b\",\"ReportUrl\":\"http://127.0.0.1:1/r\"}", () => {
                var info = ClientInfo.Load();
                Assert.Equal("小幫手", info.Product);
                Assert.Equal("V", info.Vendor);
                Assert.Equal("J-1", info.JobId);
                Assert.Equal("a@b", info.Account);
                Assert.Equal("http://127.0.0.1:1/r", info.ReportUrl);
            });
            WithClientInfo("{\"JobId\":\"J-2\"}", () => {
                var info = ClientInfo.Load();
                Assert.Equal("專業遠端維修", info.Product);
                Assert.Equal("J-2", info.JobId);
            });
            // Malformed JSON must not throw: Load falls back to the defaults and leaves JobId
            // empty.
            WithClientInfo("{not json", () => {
                var info = ClientInfo.Load();
                Assert.Equal("專業遠端維修", info.Product);
                Assert.Equal("", info.JobId);
            });
        }
    }
}
