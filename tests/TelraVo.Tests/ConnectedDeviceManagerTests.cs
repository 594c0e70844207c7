/*
 * Exercises ConnectedDeviceManager end to end through real CHF files: each test instance points
 * XDG_CONFIG_HOME at a new temporary folder in its constructor and deletes the folder in Dispose,
 * so every test starts with no CHF file. Helpers write the file as the manager reads it, each line
 * Base64 of UTF-8 text with the count first. Parallel runs are disabled because the environment
 * variable is process-wide. The last test runs the example program as a child process, which
 * inherits the changed variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelraVo.Tests
{
    /// <summary>ConnectedDeviceManagerのテスト。テストごとに新しいXDG_CONFIG_HOMEを使う。</summary>
    public class ConnectedDeviceManagerTests : IDisposable
    {
        /// <summary>このテストのXDG_CONFIG_HOME</summary>
        private readonly string _configHome;

        /// <summary>接続済みデバイスマネージャ</summary>
        private readonly ConnectedDeviceManager _manager = ConnectedDeviceManager.GetInstance();

        /// <summary>コンストラクタ</summary>
        public ConnectedDeviceManagerTests()
        {
            _configHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(_configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        /// <summary>後片付け</summary>
        public void Dispose()
        {
            Directory.Delete(_configHome, true);
        }

        /// <summary>CHFファイルのパス</summary>
        private string ChfPath
        {
            // On Windows the backslash splits this into two folders; elsewhere it is part of a
            // single folder name.
            get { return Path.Combine(_configHome, "JALLELIX\\jp", "chf"); }
        }

        /// <summary>各行をBase64にしてCHFファイルに書く</summary>
        private void WriteChf(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ChfPath));
            File.WriteAllLines(ChfPath, lines.Select(line => Convert.ToBase64String(Encoding.UTF8.GetBytes(line))));
        }

        /// <summary>3台のデバイスのCHFファイルを書く</summary>
        private void WriteThreeDevices()
        {
            // The mixed-case PCIDs, the (2) suffix on one device name and the versions 0100, 0210
            // and 0200 feed the case, name and latest-version tests.
            WriteChf("3", "AAAA-1\t0100-OLD\tGTX100", "bbbb-2\t0210-NEW\tGTX500 (2)", "cccc-3\t0200-MID\tGTX300");
        }

        [Fact]
        public void Open_ReadsChf()
        {
            Assert.False(_manager.Open());
            Assert.Empty(_manager.GetEnvIds());

            WriteThreeDevices();
            Assert.True(_manager.Open());
            Assert.Equal(new[] { "0100-OLD", "0210-NEW", "0200-MID" }, _manager.GetEnvIds());

            // A non-Base64 file fails the load and also clears the three records read just before.
            File.WriteAllText(ChfPath, "not base64!\n");
            Assert.False(_manager.Open());
            Assert.Empty(_manager.GetEnvIds());

            // A record with only two columns is rejected.
            WriteChf("1", "AAAA-1\t0100-OLD");
            Assert.False(_manager.Open());
        }

        [Fact]
        public void Delete_WritesRegisteredDevice()
        {
            _manager.RegistConnectedDevice("0210-GTX9");
            _manager.Delete();
            var lines = File.ReadAllLines(ChfPath).Select(line => Encoding.UTF8.GetString(Convert.FromBase64String(line)));
            Assert.Equal(new[] { "1", "00000000-0000-0000-0000-000000000000\t0210-GTX9\t(unknown)" }, lines);
            Assert.True(_manager.Open());
            Assert.Equal(new[] { "0210-GTX9" }, _manager.GetEnvIds());
            Assert.Equal("0210-GTX9", _manager.GetEnvIdFromPcId("00000000-0000-0000-0000-000000000000"));

            // Registering null and then deleting removes the CHF file, after which Open fails.
            _manager.RegistConnectedDevice(null);
            _manager.Delete();
            Assert.False(File.Exists(ChfPath));
            Assert.False(_manager.Open());
        }

        [Fact]
        public void Delete_ThrowsWhenChfFolderCannotBeMade()
        {
            // A plain file where the CHF folder should be makes folder creation fail; the
            // registration is cleared in finally even if the assertion throws.
            File.WriteAllText(Path.Combine(_configHome, "JALLELIX\\jp"), "");
            _manager.RegistConnectedDevice("0210-GTX9");
            try
            {
                Assert.Equal(102, Assert.Throws<SystemFileException>(() => _manager.Delete()).ErrorCode);
            }
            finally
            {
                _manager.RegistConnectedDevice(null);
            }
        }

        [Fact]
        public void GetEnvIdFromPcId_IgnoresCase()
        {
            WriteThreeDevices();
            _manager.Open();
            Assert.Equal("0210-NEW", _manager.GetEnvIdFromPcId("BBBB-2"));
            Assert.Null(_manager.GetEnvIdFromPcId("dddd-4"));
        }

        [Fact]
        public void GetLatestEnvId_TakesHighestVersionFrom0200()
        {
            WriteThreeDevices();
            _manager.Open();
            string deviceName;
            // Of 0100, 0210 and 0200 the highest is 0210, and the (2) suffix is dropped from
            // GTX500 (2).
            Assert.Equal("0210-NEW", _manager.GetLatestEnvId(out deviceName));
            Assert.Equal("GTX500", deviceName);

            WriteChf("2", "AAAA-1\t0100-OLD\tGTX100", "bbbb-2\t0110-OLD\tGTX200");
            _manager.Open();
            // With only 0100 and 0110, no version reaches 0200, so the result is null.
            Assert.Null(_manager.GetLatestEnvId(out deviceName));
        }

        [Fact]
        public void SetEnvId_MapsBookFileToEnvId()
        {
            WriteThreeDevices();
            _manager.Open();
            var book = Path.Combine(_configHome, "book.xlsx");
            // Index 1 picks the second loaded record, 0210-NEW, and the lookup by BOOK.xlsx shows
            // the file name is matched without regard to case.
            _manager.SetEnvId(book, 1);
            Assert.Equal("0210-NEW", Platform.GetEnvIdFromFileName(Path.Combine(_configHome, "BOOK.xlsx")));

            // After index 3, past the three records, the book has no environment ID even though it
            // was mapped before.
            _manager.SetEnvId(book, 3);
            Assert.Null(_manager.GetEnvId(book));

            _manager.SetEnvId(book, 2);
            // -1 removes a mapping made with a valid index.
            _manager.SetEnvId(book, -1);
            Assert.Null(_manager.GetEnvId(book));

            _manager.SetEnvId(book, 0);
            // Opening again drops mappings made before.
            _manager.Open();
            Assert.Null(_manager.GetEnvId(book));
        }

        [Fact]
        public void GetInstance_TemporaryKeepsItsOwnEnvIds()
        {
            WriteThreeDevices();
            _manager.Open();
            var temporary = ConnectedDeviceManager.GetInstance(true);
            // Each GetInstance(true) call gives a new temporary instance.
            Assert.NotSame(temporary, ConnectedDeviceManager.GetInstance(true));

            WriteChf("1", "dddd-4\t0300-TMP\tGTX900");
            Assert.True(temporary.Open());
            Assert.Equal(new[] { "0300-TMP" }, temporary.GetEnvIds());
            temporary.SetEnvId("book.xlsx", 0);
            Assert.Equal("0300-TMP", temporary.GetEnvId("book.xlsx"));
            string deviceName;
            // GetLatestEnvId gives null on the temporary instance even though 0300 is above 0200,
            // and the regular manager still holds its three IDs.
            Assert.Null(temporary.GetLatestEnvId(out deviceName));
            Assert.Equal(new[] { "0100-OLD", "0210-NEW", "0200-MID" }, _manager.GetEnvIds());
        }

        [Fact]
        public void Open_KeepsAllDevicesWithoutConnectAdapter()
        {
            WriteThreeDevices();
            // A PCID array passed directly as the connection is expected not to narrow the records
            // here; all three stay.
            Assert.True(_manager.Open(CDMOpenMode.Load, new[] { "bbbb-2" }));
            Assert.Equal(3, _manager.GetEnvIds().Count);
        }

        [Fact]
        public void Example_KeepsOnlyConnectedDevices()
        {
            WriteThreeDevices();
            var startInfo = new ProcessStartInfo("dotnet", "Example.dll BBBB-2 cccc-3")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Only bbbb-2 and cccc-3 survive the case-insensitive filter, in file order; the
                // expected text uses \n line endings.
                Assert.Equal("loaded: True\nenv id: 0210-NEW\nenv id: 0200-MID\nlatest: 0210-NEW GTX500\nBBBB-2: 0210-NEW\ncccc-3: 0200-MID\n", output);
            }
        }
    }
}
