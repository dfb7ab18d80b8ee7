/*
 * Tests SerialPortHelper over a pseudo-terminal pair. OpenPair starts socat, waits for its two
 * links, then opens the helper on one end and a plain SerialPort on the other. Where a test needs
 * a reply, a long-running task reads the exact request bytes and writes a canned reply, while the
 * helper call blocks the test thread. The test then awaits that task with a five-second cap.
 * Dispose tears down the helper, the board port, socat and the temp directory in that order, and
 * xUnit builds a fresh instance for every test, so no field is shared between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Comm.Tests
{
    /// <summary>
    /// SerialPortHelper on one end of a socat pty pair; the test plays the board on the other
    /// end. Mono opens a pty only with ptyshim.so preloaded (Comm.Tests.csproj does that).
    /// </summary>
    public class SerialPortHelperTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps link paths from colliding across tests; only OpenPair
        /// creates the directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "comm-tests-" + Guid.NewGuid().ToString("N"));
        private Process socat;
        private SerialPortHelper helper;
        private SerialPort board;

        public void Dispose()
        {
            // Null-conditional because one test never calls OpenPair, and a failed assert inside
            // OpenPair can leave later fields unset.
            helper?.Disconnection();
            board?.Close();
            if (socat != null)
            {
                // A still-running socat is killed, and the bounded WaitForExit keeps Dispose from
                // waiting more than five seconds.
                if (!socat.HasExited)
                {
                    socat.Kill();
                }
                socat.WaitForExit(5000);
                socat.Dispose();
            }
            // The directory is absent when OpenPair never ran.
            if (Directory.Exists(dir))
            {
                // Only the two links socat made; never follow them into /dev/pts.
                File.Delete(Path.Combine(dir, "host"));
                File.Delete(Path.Combine(dir, "board"));
                // A non-recursive delete, which works only once both links are gone.
                Directory.Delete(dir);
            }
        }

        private void OpenPair()
        {
            Directory.CreateDirectory(dir);
            var hostLink = Path.Combine(dir, "host");
            var boardLink = Path.Combine(dir, "board");
            // raw and echo=0 keep the pty line discipline from altering or echoing bytes, so
            // frames arrive byte for byte.
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={hostLink} pty,raw,echo=0,link={boardLink}")
            {
                UseShellExecute = false
            });
            // socat creates the links some time after it starts, so this polls every 50 ms for up
            // to ten seconds.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!(File.Exists(hostLink) && File.Exists(boardLink)) && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }
            // Rechecked after the loop so that a timeout fails here, not later inside the helper.
            Assert.True(File.Exists(hostLink) && File.Exists(boardLink), "socat made no pty pair");

            helper = new SerialPortHelper(hostLink, 9600);
            // The assert message carries LD_PRELOAD, so a failure shows whether the preload was in
            // effect.
            Assert.True(helper.Connection(), "cannot open the pty; LD_PRELOAD=" + Environment.GetEnvironmentVariable("LD_PRELOAD"));
            // With ReadTimeout set, BoardRead throws instead of hanging when the helper sends too
            // few bytes.
            board = new SerialPort(boardLink, 9600) { ReadTimeout = 5000 };
            board.Open();
        }

        /// <summary>
        /// SerialPort.Read may return fewer bytes than asked, so this loops until count bytes are
        /// in; an 8-byte request arriving as 3 then 5 still yields all 8.
        /// </summary>
        private byte[] BoardRead(int count)
        {
            var buff = new byte[count];
            var n = 0;
            while (n < count)
            {
                n += board.Read(buff, n, count - n);
            }
            return buff;
        }

        [Fact]
        public async Task ReadSendsTheModbusFrameAndReturnsTheReply()
        {
            OpenPair();
            var reply = DataConvertUtils.hexStrToByte("01 03 14 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F 10 11 12 13 14 57 17");
            // The board runs on its own thread because SendAndRead blocks the test thread until a
            // reply arrives or its timeout passes.
            var boardTask = Task.Factory.StartNew(() =>
            {
                var got = BoardRead(8);
                board.Write(reply, 0, reply.Length);
                return got;
            }, TaskCreationOptions.LongRunning);

            var answer = helper.SendAndRead(new BaseData { Code = CommCode.READ, lmAddr = 1, rAddr = 0, data = 10 }, 1500);

            // Racing against a five-second delay fails the test instead of hanging if the board
            // never receives its eight bytes.
            Assert.Same(boardTask, await Task.WhenAny(boardTask, Task.Delay(5000)));
            Assert.Equal(DataConvertUtils.hexStrToByte("01 03 00 00 00 0A C5 CD"), await boardTask);
            // The reply is 25 bytes long, and the answer must hold every one of them unchanged.
            Assert.Equal(reply, answer.Buff.ToArray());
        }

        [Fact]
        public void StringWriteSendsFunction16WithTheTextPaddedWithNul()
        {
            OpenPair();

            // Err serves as the assert message, so a failure shows the helper's own reason.
            Assert.True(helper.SendData(new BaseData { Code = CommCode.WRITE_MORE, lmAddr = 1, rAddr = 0x0100, data = 3, Data = "ABC" }), helper.Err);

            // No board thread is needed: SendData returns after writing, and the 15 bytes wait in
            // the pty buffer.
            Assert.Equal(DataConvertUtils.hexStrToByte("01 10 01 00 00 03 06 41 42 43 00 00 00 80 E6"), BoardRead(15));
        }

        [Fact]
        public async Task AlarmRecordsAreCollectedUpToTheMarker()
        {
            OpenPair();
            // The reply goes out in two writes 300 ms apart, so the helper must keep collecting
            // after the first four bytes.
            var boardTask = Task.Factory.StartNew(() =>
            {
                var got = BoardRead(8);
                board.Write(DataConvertUtils.hexStrToByte("AA 55 10 20"), 0, 4);
                Thread.Sleep(300);
                board.Write(DataConvertUtils.hexStrToByte("30 40 01 02 03 04 05 06"), 0, 8);
                return got;
            }, TaskCreationOptions.LongRunning);

            var records = helper.读告警_保护数据(1, 100, 3);

            Assert.Same(boardTask, await Task.WhenAny(boardTask, Task.Delay(5000)));
            Assert.Equal(DataConvertUtils.hexStrToByte("01 DD 01 02 03 04 05 06"), await boardTask);
            // The result is both writes joined as upper-case hex with no separators: 4 + 8 bytes
            // give 24 characters.
            Assert.Equal("AA5510203040010203040506", records);
        }

        [Fact]
        public void SendDataOnAnUnopenedPortFails()
        {
            // Without OpenPair neither the directory nor the link exists, so this path names
            // nothing.
            helper = new SerialPortHelper(Path.Combine(dir, "host"), 9600);

            Assert.False(helper.SendData(new BaseData { Code = CommCode.READ, lmAddr = 1, data = 1 }));
            // SendData on a port that was never connected returns false with the fixed message and
            // does not throw.
            Assert.Equal("串口未设置 或未连接", helper.Err);

            Assert.False(helper.Connection());
            // After a failed Connection, Err holds some other non-empty text, not the
            // not-connected message.
            Assert.False(string.IsNullOrEmpty(helper.Err) || helper.Err == "串口未设置 或未连接");
        }
    }
}
