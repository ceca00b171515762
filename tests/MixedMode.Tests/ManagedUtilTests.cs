/*
 * Tests the managed utility exports: timestamps held as Windows file time with conversion,
 * arithmetic, parts, formatting, differences and parsing; SecureString round trips; the
 * handle-based XML document manager; and credential checks that depend on a file beside a
 * redirected ini path. Results come back as return values or as short error codes through pointer
 * or ref parameters.
 */
extern alias ManagedUtil;
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using JaldeMex.SCADA.ServerConfig;
using ManagedUtil::MELTALIX.ManagedUtil;
using Module1 = ManagedUtil::Module1;
using Torleren.PelnoVik.InterProcessComms;
using Xunit;

namespace MixedMode.Tests
{
    public unsafe class ManagedUtilTests
    {
        /// <summary>
        /// Copies text as ASCII with a zero terminator into the caller's buffer, which needs
        /// text.Length + 1 bytes, and returns a pointer to its start.
        /// </summary>
        private static sbyte* Ansi(string text, byte[] buffer)
        {
            Encoding.ASCII.GetBytes(text, 0, text.Length, buffer, 0);
            buffer[text.Length] = 0;
            fixed (byte* p = buffer) return (sbyte*)p;
        }

        [Fact]
        public void TimestampsComputeInWindowsFileTime()
        {
            // With a final argument of 1, the result equals the UTC file time of the same moment,
            // counted in 100 ns ticks.
            ulong ts = Module1.TimestampCreate(2021, 2, 5, 10, 30, 15, 250, 1);
            Assert.Equal((ulong)new DateTime(2021, 2, 5, 10, 30, 15, 250, DateTimeKind.Utc).ToFileTimeUtc(), ts);
            Assert.InRange(Module1.TimestampCurrent(), (ulong)DateTime.UtcNow.AddMinutes(-1).ToFileTimeUtc(), (ulong)DateTime.UtcNow.AddMinutes(1).ToFileTimeUtc());
            // A round trip through Unix time drops the 250 ms, which is 2,500,000 ticks, so the
            // Unix value holds whole seconds.
            Assert.Equal(ts - 2500000, Module1.UnixTimeToTimestamp(Module1.TimestampToUnixTime(ts, 1), 0, 1));
            Assert.Equal(2022, Module1.TimestampGetPart(Module1.TimestampAdd(ts, 12, 1), 0, 1));
            // Part 7 is milliseconds into the day: 23*3600000 + 59*60000 + 59*1000 + 999 =
            // 86399999.
            Assert.Equal(86399999, Module1.TimestampGetPart(Module1.TimestampCreate(2021, 1, 1, 23, 59, 59, 999, 1), 7, 1));

            var buffer = new sbyte[32];
            fixed (sbyte* p = buffer)
            {
                // The formatted text is 16 characters and needs 17 bytes with its terminator. The
                // 32-byte buffer therefore succeeds with 1, and an 8-byte limit fails with 0.
                Assert.Equal(1, Module1.TimestampFormat(ts, Ansi("yyyy-MM-dd HH:mm", new byte[32]), 1, p, buffer.Length));
                Assert.Equal("2021-02-05 10:30", new string(p));
                Assert.Equal(0, Module1.TimestampFormat(ts, Ansi("yyyy-MM-dd HH:mm", new byte[32]), 1, p, 8));
            }

            short error;
            ulong earlier = Module1.TimestampCreate(2020, 11, 30, 0, 0, 0, 0, 1);
            // The sign follows the order of the arguments. Against a much earlier time in unit 6
            // the count does not fit an int, so it is clamped to int.MaxValue with error 257.
            Assert.Equal(2, Module1.TimestampDifference(ts, earlier, 1, 1, &error));
            Assert.Equal(-2, Module1.TimestampDifference(earlier, ts, 1, 1, &error));
            Assert.Equal(int.MaxValue, Module1.TimestampDifference(ts, Module1.TimestampCreate(1900, 1, 1, 0, 0, 0, 0, 1), 6, 1, &error));
            Assert.Equal(257, error);

            // Format 15 parses the decimal tick count back into the same timestamp. Unparsable
            // text with format 0 sets error 274.
            Assert.Equal(ts, Module1.StrToTimestamp(Ansi(ts.ToString(), new byte[32]), 15, 1, &error));
            Assert.Equal(0, error);
            Module1.StrToTimestamp(Ansi("not a date", new byte[32]), 0, 1, &error);
            Assert.Equal(274, error);
        }

        [Fact]
        public void SecureStringConvertsBothWays()
        {
            SecureString secure = Module1.StringToSecureString("s3cret");
            Assert.Equal(6, secure.Length);
            Assert.Equal("s3cret", Module1.SecureStringToString(secure));
        }

        [Fact]
        public void XmlDocumentManagerWorksThroughHandles()
        {
            var manager = new XmlDocumentManager();
            short hDoc = -1;
            int hRoot = -1, hChild = -1, hFound = -1;
            Assert.Equal(0, manager.CreateDocument("Config", string.Empty, ref hDoc));
            Assert.Equal(0, manager.GetDocumentRootNode(hDoc, ref hRoot));
            Assert.Equal(0, manager.AddChildNode(hDoc, hRoot, "Item", string.Empty, ref hChild));
            Assert.Equal(0, manager.SetNodeValue(hDoc, hChild, "42"));
            Assert.Equal(0, manager.SetAttributeValue(hDoc, hChild, "Name", "a"));
            // XPath is case-sensitive, so @name misses the Name attribute and hFound stays -1.
            // GetAttributeValue, by contrast, matches NAME to Name.
            Assert.Equal(0, manager.SelectSingleNode(hDoc, "/Config/Item[@name='a']", ref hFound));
            Assert.Equal(-1, hFound);
            Assert.Equal(0, manager.SelectSingleNode(hDoc, "/Config/Item[@Name='a']", ref hFound));
            Assert.Equal(hChild, hFound);
            string value = null;
            Assert.Equal(0, manager.GetAttributeValue(hDoc, hChild, "NAME", ref value));
            Assert.Equal("a", value);

            // A malformed query, a root node with no value and a save into a folder that does not
            // exist each give their own code.
            Assert.Equal(544, manager.SelectSingleNode(hDoc, "/Config[", ref hFound));
            Assert.Equal(274, manager.GetNodeValue(hDoc, hRoot, ref value));
            Assert.Equal(264, manager.SaveDocument(hDoc, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.xml")));

            string file = Path.GetTempFileName();
            Assert.Equal(0, manager.SaveDocument(hDoc, file));
            var saved = new XmlDocument();
            saved.Load(file);
            File.Delete(file);
            Assert.Equal("42", saved.SelectSingleNode("/Config/Item").InnerText);

            Assert.Equal(0, manager.RemoveNode(hDoc, hChild));
            // The handle of a removed node and the handle of a closed document no longer resolve,
            // and both give 274.
            Assert.Equal(274, manager.GetNodeName(hDoc, hChild, ref value));
            Assert.Equal(0, manager.CloseDocument(hDoc));
            Assert.Equal(274, manager.CloseDocument(hDoc));
        }

        [Fact]
        public void ServerCredentialChecksFollowTheCredentialFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                DiskAid.SetTorlerenIniFilePathEx(Path.Combine(folder, "Torleren.ini"), true);
                // With no ServerCredential.dat beside the redirected ini file, the credential
                // cannot be read but can be set. Writing the file makes it readable.
                Assert.Equal(0, Module1.CanCurrentUserReadServerCredential());
                Assert.Equal(1, Module1.CanCurrentUserSetServerCredential());
                File.WriteAllText(Path.Combine(folder, "ServerCredential.dat"), "user\n");
                Assert.Equal(1, Module1.CanCurrentUserReadServerCredential());
            }
            finally
            {
                // Reverts the ini path in finally, so a failed assertion does not leave it
                // pointing at the deleted folder.
                DiskAid.SetTorlerenIniFilePathEx(null, true);
                Directory.Delete(folder, true);
            }
        }
    }
}
