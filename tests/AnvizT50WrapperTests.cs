using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using AnvizT50SDKWrapper;
using DeviceStandIn;
using Xunit;

// The terminal's port is fixed: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnvizT50SDKWrapper.Tests
{
    /// <summary>
    /// Each job of the wrapper, run against the stand-in terminal on 127.0.0.1:5010
    /// </summary>
    public class AnvizT50WrapperTests : IDisposable
    {
        private const string _address = "127.0.0.1";

        private StandInTerminal _terminal;
        private AnvizT50Wrapper _wrapper;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one, and a failed
        /// connect fails that test.
        /// </summary>
        public AnvizT50WrapperTests()
        {
            _terminal = new StandInTerminal(IPAddress.Parse(_address), 5010, "1");
            _terminal.Start();
            _wrapper = new AnvizT50Wrapper("1");
            Assert.True(_wrapper.ConnectNetwork(_address));
        }

        public void Dispose()
        {
            // Runs after every test, including one that failed, so port 5010 is free for the next
            // test's terminal.
            _wrapper.DisconnectNetwork();
            _terminal.Stop();
        }

        private void AddUser(string userID)
        {
            // Every helper user has password 1234, allowed access and fixed Wiegand.
            Assert.True(_wrapper.AddModifyUserInfo(userID, "User" + userID, "1234", AnvizT50Wrapper.AccessTypes.AllowAccess, AnvizT50Wrapper.WiegandTypes.FixedWiegand));
        }

        [Fact]
        public void ConnectNetwork_SecondConnectRefusedUntilDisconnect()
        {
            // While connected, a second network or serial connect is refused. After a disconnect,
            // commands fail until the wrapper reconnects.
            Assert.False(_wrapper.ConnectNetwork(_address));
            Assert.False(_wrapper.ConnectRS232("/dev/null"));
            Assert.True(_wrapper.DisconnectNetwork());
            Assert.False(_wrapper.DeleteAllUsers());
            Assert.True(_wrapper.ConnectNetwork(_address));
            Assert.NotNull(_wrapper.GetSystemInfo());
        }

        [Fact]
        public void ConnectRS232_CommandAnswersThroughPseudoTerminal()
        {
            string link = Path.Combine(Path.GetTempPath(), "anviz-test-tty");
            File.Delete(link);
            // socat creates a pseudo-terminal linked at the temp path and forwards it to the
            // terminal's TCP port, so the wrapper's serial path reaches the same StandInTerminal.
            using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + link + " tcp:" + _address + ":5010"))
            {
                try
                {
                    // Waits for socat to create the link, polling 50 times at 100 ms each, 5 s in
                    // all.
                    for (int i = 0; i < 50 && !File.Exists(link); i++)
                        Thread.Sleep(100);
                    AnvizT50Wrapper serial = new AnvizT50Wrapper("1");
                    Assert.True(serial.ConnectRS232(link));
                    // Index 3 of the system info is the firmware, following the sysinfo answer's
                    // order of device ID, model, serial and firmware.
                    Assert.Equal("1.0-standin", serial.GetSystemInfo()[3]);
                    Assert.True(serial.DisconnectNetwork());
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void DeviceInformation_FollowsTheTerminal()
        {
            // The four values are taken in order from the terminal's answer
            // (sysinfo,1,STANDIN,000001,1.0-standin).
            Assert.Equal(new string[] { "1", "STANDIN", "000001", "1.0-standin" }, _wrapper.GetSystemInfo());
            Assert.Equal(new string[] { "1.0-standin" }, _wrapper.GetFirmwareVersion());

            AddUser("1");
            AddUser("2");
            Assert.True(_wrapper.SetTemplateFinger(1, AnvizT50Wrapper.Figer.NormalFinger, new byte[256]));
            _terminal.Punch("1", 0);
            // The counts come from dbdata in the order users, templates, records and new records.
            // After two users, one template and one punch, this gives 2, 1, 1, 1.
            Assert.Equal(new string[] { "2", "1", "1", "1" }, _wrapper.GetTAData());

            string[] time = _wrapper.GetDeviceTime();
            // The terminal answers with the machine clock and the day as (int)DayOfWeek, where
            // Sunday is 0. A 5-second window absorbs the delay of the call.
            Assert.InRange(DateTime.Parse(time[0]), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
            Assert.Equal(((int)DateTime.Now.DayOfWeek).ToString(), time[1]);
        }

        [Fact]
        public void Users_AddModifyListAndDelete()
        {
            for (int id = 1; id <= 10; id++)
                AddUser(id.ToString());
            // Re-adding ID 3 replaces the existing row in place, so the count stays 10 and row
            // index 2 holds the change. DenyAccess reads back as "0" and StandardWiegand as "1".
            Assert.True(_wrapper.AddModifyUserInfo("3", "Changed", "", AnvizT50Wrapper.AccessTypes.DenyAccess, AnvizT50Wrapper.WiegandTypes.StandardWiegand));

            // The terminal sends users in pages of 8 rows, so 10 users arrive as a page of 8 and
            // then a page of 2 followed by the end marker.
            DataTable users = _wrapper.GetAllUserInfo();
            Assert.Equal(10, users.Rows.Count);
            Assert.Equal(new object[] { "3", "Changed", "", "0", "1" }, users.Rows[2].ItemArray);

            // A non-numeric ID and zero are both expected to be rejected.
            Assert.False(_wrapper.DeleteUser("abc"));
            Assert.False(_wrapper.DeleteUser("0"));
            Assert.True(_wrapper.DeleteUser("3"));
            // The table fetched earlier is not refreshed by the delete, so only a new
            // GetAllUserInfo shows 9 rows.
            Assert.Equal(10, users.Rows.Count);
            Assert.Equal(9, _wrapper.GetAllUserInfo().Rows.Count);
            Assert.True(_wrapper.DeleteAllUsers());
            Assert.Empty(_wrapper.GetAllUserInfo().Rows);
        }

        [Theory]
        [InlineData("", "1234")]
        [InlineData("abc", "1234")]
        [InlineData("0", "1234")]
        [InlineData("1000000", "1234")]
        [InlineData("5", "abc")]
        [InlineData("5", "1000000")]
        public void Users_InvalidIDOrPasswordNeverReachesTheTerminal(string userID, string password)
        {
            // User count 0 shows that no invalid ID or password (empty, non-numeric, 0 or 1000000)
            // produced a stored user.
            Assert.False(_wrapper.AddModifyUserInfo(userID, "Name", password, AnvizT50Wrapper.AccessTypes.AllowAccess, AnvizT50Wrapper.WiegandTypes.FixedWiegand));
            Assert.Equal("0", _wrapper.GetTAData()[0]);
        }

        [Fact]
        public void Records_NewUntilDownloadedAndKeptAfterErase()
        {
            // Punches for users 1 to 10 get status i % 2, so user 7, at row index 6, has status 1.
            for (int i = 1; i <= 10; i++)
                _terminal.Punch(i.ToString(), i % 2);

            DataTable all = _wrapper.GetAllRecords();
            Assert.Equal(10, all.Rows.Count);
            Assert.Equal("7", all.Rows[6]["StaffID"]);
            Assert.Equal(1, all.Rows[6]["inOutStatus"]);
            Assert.InRange((DateTime)all.Rows[6]["dateTime"], DateTime.Now.AddSeconds(-5), DateTime.Now);
            // kqnewdata sends at most 8 rows and marks only those 8 as read. The first request
            // gives 8 rows; the next gives the last 2 with the end marker. Ten rows back means the
            // wrapper keeps asking until the end marker arrives.
            Assert.Equal(10, _wrapper.GetNewRecords().Rows.Count);
            // With no new records left, the terminal answers with the end marker alone.
            Assert.Empty(_wrapper.GetNewRecords().Rows);

            _terminal.Punch("11", 0);
            // After the erase, no record counts as new, including punch 11, yet all 11 records are
            // still listed.
            Assert.True(_wrapper.EraseAllRecords());
            Assert.Empty(_wrapper.GetNewRecords().Rows);
            Assert.Equal(11, _wrapper.GetAllRecords().Rows.Count);
        }

        [Fact]
        public void ClockAndDoorSettings_ReadBackWhatIsSet()
        {
            Assert.True(_wrapper.SetDeviceDate(2030, 1, 2));
            Assert.True(_wrapper.SetDeviceTime(3, 4, 5));
            DateTime deviceTime = DateTime.Parse(_wrapper.GetDeviceTime()[0]);
            // The read-back may be up to 5 seconds past the time set, to cover the calls in
            // between.
            Assert.InRange(deviceTime, new DateTime(2030, 1, 2, 3, 4, 5), new DateTime(2030, 1, 2, 3, 4, 10));

            // Each pair below writes a setting and reads it back through a differently named
            // getter: access period through GetOpenDoorTime, open door time through GetLockDelay.
            Assert.True(_wrapper.SetAccessPeriodOfTime("1", "2", "3", "4", "5", "6"));
            Assert.Equal(new string[] { "1", "2", "3", "4", "5", "6" }, _wrapper.GetOpenDoorTime());
            Assert.True(_wrapper.SetFixWiegand(1));
            Assert.Equal(new string[] { "1" }, _wrapper.GetFixWiegand());
            Assert.True(_wrapper.SetOpenDoorTime(7));
            Assert.Equal(new string[] { "7" }, _wrapper.GetLockDelay());

            // These setters are checked only for an ok answer; they have no getter to read back
            // from.
            Assert.True(_wrapper.SetAdminPass(4321));
            Assert.True(_wrapper.SetSleepClock(5));
            Assert.True(_wrapper.SetFingerPrintPrecision(3));
            Assert.True(_wrapper.ConfigureParameterOnDevice(AnvizT50Wrapper.VerificationMode.oneToMany, AnvizT50Wrapper.WiegandTypes.StandardWiegand, AnvizT50Wrapper.RealTimeOperation.NotRealTime, AnvizT50Wrapper.Language.English));

            AddUser("1");
            _terminal.Punch("1", 0);
            // SysInit clears users, templates and records, so every count is 0.
            Assert.True(_wrapper.SysInit());
            Assert.Equal(new string[] { "0", "0", "0", "0" }, _wrapper.GetTAData());
        }

        [Fact]
        public void NetworkSettings_ReadBackWhatIsSet()
        {
            Assert.True(_wrapper.SetLAN_IP(127, 0, 0, 2));
            Assert.True(_wrapper.SetMAC(1, 2, 3, 4, 5, 6));
            // Network info lists the four IP parts, then the six MAC parts.
            Assert.Equal(new string[] { "127", "0", "0", "2", "1", "2", "3", "4", "5", "6" }, _wrapper.GetNetworkInfo());
            Assert.True(_wrapper.SetGateway(127, 0, 0, 1));
            Assert.True(_wrapper.SetLAN_MASK(255, 0, 0, 0));
            Assert.True(_wrapper.SetRemoteIPServer(127, 0, 0, 3));
        }

        [Fact]
        public async Task TemplateFinger_RoundTripsAndFailsForUnknownUser()
        {
            // Bytes 0 to 255 make any shifted, lost or duplicated byte show up in the comparison.
            byte[] template = new byte[256];
            for (int i = 0; i < template.Length; i++)
                template[i] = (byte)i;
            AddUser("5");

            Assert.True(_wrapper.SetTemplateFinger(5, AnvizT50Wrapper.Figer.BackupFinger, template));
            Assert.Equal(template, _wrapper.GetTemplateFinger(5, AnvizT50Wrapper.Figer.BackupFinger));
            // User 6 does not exist, so the terminal refuses the template and there is none to
            // read.
            Assert.False(_wrapper.SetTemplateFinger(6, AnvizT50Wrapper.Figer.NormalFinger, template));
            Assert.Null(_wrapper.GetTemplateFinger(6, AnvizT50Wrapper.Figer.NormalFinger));

            // A terminal that sends the header and the whole template in one write
            _wrapper.DisconnectNetwork();
            // Stopping the terminal frees port 5010 for the raw listener below.
            _terminal.Stop();
            TcpListener terminal = new TcpListener(IPAddress.Parse(_address), 5010);
            terminal.Start();
            try
            {
                // The connect completes before AcceptSocket because the listener queues it.
                Assert.True(_wrapper.ConnectNetwork(_address));
                using (Socket device = terminal.AcceptSocket())
                {
                    Task<byte[]> reading = Task.Run(() => _wrapper.GetTemplateFinger(5, AnvizT50Wrapper.Figer.BackupFinger));
                    // Consumes the wrapper's gettemplet request; its content is not checked.
                    device.Receive(new byte[64]);
                    byte[] header = Encoding.ASCII.GetBytes("(cmd,gettemplet,ok,0256)");
                    byte[] reply  = new byte[header.Length + template.Length];
                    header.CopyTo(reply, 0);
                    template.CopyTo(reply, header.Length);
                    // Header and body go in one Send, whereas StandInTerminal writes them
                    // separately with a 50 ms pause. The wrapper must therefore split the 256
                    // template bytes from the header within a single read.
                    device.Send(reply);
                    Assert.Equal(template, await reading);
                }
            }
            finally
            {
                terminal.Stop();
            }
        }

        [Fact]
        public void NewMoviment_RaisedForPunchInRealTimeMode()
        {
            string   punch = null;
            DateTime time  = DateTime.MinValue;
            ManualResetEventSlim raised = new ManualResetEventSlim();
            _wrapper.OnNewMoviment += (sender, userID, verifyMode, inOutStatus, dateTime) =>
            {
                punch = userID + "," + inOutStatus;
                time  = dateTime;
                raised.Set();
            };
            // The terminal pushes kqinfo only while its real-time flag is on, so this must come
            // before the punch.
            Assert.True(_wrapper.ConfigureParameterOnDevice(AnvizT50Wrapper.VerificationMode.oneToMany, AnvizT50Wrapper.WiegandTypes.StandardWiegand, AnvizT50Wrapper.RealTimeOperation.RealTime, AnvizT50Wrapper.Language.English));

            _terminal.Punch("42", 1);
            // The event comes from another thread, so the test waits for it for up to 5 s.
            Assert.True(raised.Wait(5000));
            Assert.Equal("42,1", punch);
            Assert.InRange(time, DateTime.Now.AddSeconds(-5), DateTime.Now);
        }

        [Fact]
        public async Task Errors_TimeoutAndCommandAlreadyInExecution()
        {
            string error = null;
            // The terminal ignores requests whose first field is not its own ID "1", so commands
            // from this wrapper are never answered.
            AnvizT50Wrapper other = new AnvizT50Wrapper("2");
            other.OnError += (sender, message, exception) => error = message;
            Assert.True(other.ConnectNetwork(_address));

            Task<string[]> running = Task.Run(() => other.GetSystemInfo());
            // Gives the first command time to start before the second is issued on the same
            // wrapper.
            Thread.Sleep(500);
            Assert.Null(other.GetFirmwareVersion());
            Assert.Equal(DLL_Errors.GetStringFromLastError(DLL_Errors.LastError.Error_CommandAlreadyInExecution), error);
            // Another wrapper's command meanwhile leaves the waiting caller waiting
            Assert.NotNull(_wrapper.GetSystemInfo());

            // The unanswered command ends with null and the timeout error.
            Assert.Null(await running);
            Assert.Equal(DLL_Errors.GetStringFromLastError(DLL_Errors.LastError.Error_ExecutionTimeExceeded), error);
            other.DisconnectNetwork();
        }

        [Theory]
        [InlineData("01", true)]
        [InlineData("00", false)]
        [InlineData("xx", true)]
        [InlineData(null, true)]
        public void GetBoolean_OnlyZeroZeroIsFalse(string value, bool expected)
        {
            // Only "00" is false; null and any other text, such as "xx", are true.
            Assert.Equal(expected, AnvizT50Wrapper.GetBoolean(value));
        }
    }
}
