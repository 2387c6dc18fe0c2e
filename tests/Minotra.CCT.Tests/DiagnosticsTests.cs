/*
 * Checks the toolkit's tracing: the listener set up in the test configuration file, size-limited
 * rotation in CCTTraceListener, masking of sensitive strings by trace level, the levels configured
 * for user-to-user information, intrinsics and attached data, and reading of the
 * UseReliableSession setting. The reliable-session tests copy the configuration with the setting
 * changed and run ReliableSessionProbe in a separate AppDomain loaded with that copy. This keeps
 * the changed value and its trace file out of the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Minotra.CCT.WCF;
using Xunit;

namespace Minotra.CCT.Tests
{
    /// <summary>Tracing to rotating files, masking sensitive values, the configuration section (App.config).</summary>
    public class DiagnosticsTests
    {
        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the file be read while a listener still holds it open for
            // writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// For "toolkit-trace.log" this matches "toolkit-trace*.log" in the directory of its full
        /// path, so the base file and its numbered siblings are all returned.
        /// </summary>
        private static IEnumerable<string> TraceFiles(string path)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            return Directory.GetFiles(directory, Path.GetFileNameWithoutExtension(path) + "*" + Path.GetExtension(path));
        }

        [Fact]
        public void ConfiguredSourceTracesToolkitActivity()
        {
            new Toolkit();
            // All trace files are joined, so the start banner is found whichever file it landed
            // in.
            string all = string.Join("", TraceFiles("toolkit-trace.log").Select(ReadShared));
            Assert.Contains("--- Toolkit started by", all);
        }

        [Fact]
        public void BothListenerConstructorsRotateIntoNumberedFiles()
        {
            // A unique temporary directory isolates the files, and the finally block deletes it.
            string directory = Path.Combine(Path.GetTempPath(), "cct-trace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                CCTTraceListener[] listeners =
                {
                    new CCTTraceListener(Path.Combine(directory, "one.log")),
                    new CCTTraceListener(Path.Combine(directory, "two.log"), "named"),
                };
                Assert.Equal("named", listeners[1].Name);
                foreach (CCTTraceListener listener in listeners)
                {
                    // The limits are set after construction, before any line is written.
                    listener.Attributes["maxFileSize"] = "1KB";
                    listener.Attributes["maxNumFiles"] = "3";
                    // Each line is 3 digits plus 60 x's, about 64 bytes with its newline, so 100
                    // lines make roughly 6.4 KB against three files of at most 1 KB.
                    for (int i = 0; i < 100; i++)
                        listener.WriteLine(i.ToString("D3") + new string('x', 60));
                    listener.Dispose();
                }
                foreach (string name in new[] { "one", "two" })
                {
                    string[] files = Directory.GetFiles(directory, name + "*.log").Select(Path.GetFileName).OrderBy(f => f).ToArray();
                    // Exactly three files must remain, each within 1024 bytes, with the last line
                    // "099" in the unnumbered file, which therefore holds the newest output.
                    Assert.Equal(new[] { name + ".log", name + "_1.log", name + "_2.log" }, files);
                    Assert.All(files, f => Assert.True(new FileInfo(Path.Combine(directory, f)).Length <= 1024));
                    Assert.Contains("099", File.ReadAllText(Path.Combine(directory, name + ".log")));
                }
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void SensitiveStringsFollowTheirTraceLevel()
        {
            // Level 0 gives only the length, a positive level n quotes the first n characters, or
            // the whole string when n is at least its length (20 against 10), and a negative level
            // gives a ###[...]### block without the plain text.
            Assert.Equal("<10 chars>", SensitiveString.FormatSensitiveString("0123456789", 0));
            Assert.Equal("\"0123\"... <10 chars>", SensitiveString.FormatSensitiveString("0123456789", 4));
            Assert.Equal("\"0123456789\"", SensitiveString.FormatSensitiveString("0123456789", 20));
            string masked = SensitiveString.FormatSensitiveString("0123456789", -4);
            Assert.StartsWith("###[", masked);
            Assert.EndsWith("]### <10 chars>", masked);
            Assert.DoesNotContain("0123", masked);
            Assert.Equal("<null>", SensitiveString.FormatSensitiveString(null, 4));
            Assert.Null(SensitiveString.Create(null, 4));
            Assert.Equal("<3 chars>", SensitiveString.Create("abc", 0).ToString());
        }

        [Fact]
        public void ConfiguredSwitchesMaskUuiIntrinsicsAndAttachedData()
        {
            // The levels come from the configuration: 4 quotes the first four characters of
            // user-to-user data, 0 shows only an intrinsic's length, and -3 masks attached data.
            Assert.Equal(4, UserUserInfo.TraceLevel);
            Assert.Equal("\"1234\"... <8 chars>", UserUserInfo.FormatTraceString("12345678"));
            Assert.Equal(0, CCTIntrinsic.TraceLevel);
            Assert.Contains("<4 chars>", new CCTIntrinsic("card", "4111", true, true).ToString());
            Assert.Equal(-3, AttachedData.TraceLevel);
            string data = new AttachedData("secret data").ToString();
            Assert.Contains("Contents=###[", data);
            Assert.DoesNotContain("secret", data);
        }

        /// <summary>Runs a probe in an application domain of its own, whose configuration sets UseReliableSession.</summary>
        private static T InOwnDomain<T>(string reliableSession, string traceFile, Func<ReliableSessionProbe, T> run)
        {
            string config = Path.Combine(Path.GetTempPath(), "cct-config-" + Guid.NewGuid().ToString("N") + ".config");
            // Replace acts on every value="False" and every "toolkit-trace.log" in the copied
            // file, so the new domain reads the requested setting and traces to traceFile.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("value=\"False\"", "value=\"" + reliableSession + "\"").Replace("toolkit-trace.log", traceFile));
            // The new domain shares the current base directory, so the test assembly and toolkit
            // load in it.
            AppDomain domain = AppDomain.CreateDomain(traceFile, null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config,
            });
            try
            {
                // ReliableSessionProbe derives from MarshalByRefObject, so run calls a proxy whose
                // methods execute inside the new domain.
                return run((ReliableSessionProbe)domain.CreateInstanceAndUnwrap(
                    typeof(ReliableSessionProbe).Assembly.FullName, typeof(ReliableSessionProbe).FullName));
            }
            finally
            {
                // The finally block unloads the domain and deletes the copied configuration even
                // when run throws.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        [Fact]
        public void InvalidReliableSessionSettingIsTracedAsWarning()
        {
            // A unique trace file keeps earlier runs' output from satisfying the check.
            string traceFile = "invalid-" + Guid.NewGuid().ToString("N") + ".log";
            InOwnDomain("sometimes", traceFile, probe => probe.StartToolkit());
            // The warning line is tab-separated: level, category, then the message quoting the
            // rejected value.
            Assert.Contains("Warn\tToolkit\tUseReliableSession value \"sometimes\" is invalid", ReadShared(traceFile));
        }

        [Fact]
        public void ValidReliableSessionSettingIsRead()
        {
            using (StandIn standIn = new StandIn())
            {
                // Mono's NetTcpBinding has no reliable session object, so with the setting on the
                // connect fails there (see the platform notes in the README).
                string failure = InOwnDomain("True", "reliable-trace.log", probe => probe.ConnectFailure(standIn.Host, standIn.Port));
                // Only the exception's type name comes back from the other domain, so that is what
                // is compared.
                Assert.Equal(typeof(NullReferenceException).Name, failure);
            }
        }
    }

    /// <summary>Starts a toolkit or connects one in another application domain.</summary>
    public class ReliableSessionProbe : MarshalByRefObject
    {
        public bool StartToolkit()
        {
            // Only construction matters here; the returned value is always true.
            return new Toolkit() != null;
        }

        /// <summary>
        /// Connect is expected to throw; the details are then read from the primary link's failure
        /// record.
        /// </summary>
        public string ConnectFailure(string host, int port)
        {
            Toolkit toolkit = new Toolkit();
            toolkit.Server = host;
            toolkit.Port = port;
            Assert.ThrowsAny<Exception>(() => toolkit.Connect());
            ConnectionFailureInfo failure = toolkit.GetLinkConnectionFailure(LinkDesignator.Primary);
            return failure.Exception.GetType().Name;
        }
    }
}
