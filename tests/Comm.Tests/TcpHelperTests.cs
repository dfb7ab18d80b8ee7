/*
 * Tests TCPHelper against a loopback TcpListener on a port chosen by the OS. The constructor
 * starts the listener and points the helper at it. Connect opens the helper and accepts the
 * matching socket, which plays the remote end. The tests cover the gateway envelope around reads,
 * text and raw bytes sent as given, and the ReciveData event reader. That covers its subscribers,
 * a reply kept away from them, and the single error it reports when the peer closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Comm.Tests
{
    /// <summary>
    /// TCPHelper against a loopback TcpListener that plays the gateway and the board.
    /// </summary>
    public class TcpHelperTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; the constructor reads the chosen port back from
        /// LocalEndpoint after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TCPHelper helper;
        private TcpClient board;

        public TcpHelperTests()
        {
            listener.Start();
            helper = new TCPHelper("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        public void Dispose()
        {
            helper.AllowAutoReadData = false;
            helper.Disconnection();
            board?.Close();
            listener.Stop();
        }

        private NetworkStream Connect()
        {
            // Helper.Connection has to succeed first, because the accept below blocks until a
            // client has connected.
            Assert.True(helper.Connection(), helper.Err);
            // The connection is already made, so the accept returns at once.
            board = listener.AcceptTcpClient();
            var stream = board.GetStream();
            stream.ReadTimeout = 5000;
            return stream;
        }

        /// <summary>
        /// Unlike BoardRead, this stops when the peer closes (Read returns 0) and returns only the
        /// bytes it got, so a short stream fails the comparison rather than looping; ReadTimeout
        /// bounds each read.
        /// </summary>
        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buff = new byte[count];
            var n = 0;
            while (n < count)
            {
                var read = stream.Read(buff, n, count - n);
                if (read == 0)
                {
                    break;
                }
                n += read;
            }
            return buff.Take(n).ToArray();
        }

        [Fact]
        public async Task ReadIsSentInTheGatewayEnvelopeAndReturnsTheBoardsReply()
        {
            var stream = Connect();
            // The serial number is set in lower case but goes out upper-cased as AB12CD in the
            // envelope, followed by the frame as upper-case hex with no spaces.
            helper.m_sn = "ab12cd";
            var request = "to_device:SN=AB12CD;Param=01030000000AC5CD;$";
            var reply = DataConvertUtils.hexStrToByte("01 03 04 00 64 00 C8 BA 7A");
            var boardTask = Task.Factory.StartNew(() =>
            {
                // It reads exactly as many bytes as the expected request has characters, then
                // compares them as ASCII.
                var got = Encoding.ASCII.GetString(ReadExactly(stream, request.Length));
                stream.Write(reply, 0, reply.Length);
                return got;
            }, TaskCreationOptions.LongRunning);

            var answer = helper.SendAndRead(new BaseData { Code = CommCode.READ, lmAddr = 1, rAddr = 0, data = 10 }, 500);

            Assert.Same(boardTask, await Task.WhenAny(boardTask, Task.Delay(5000)));
            Assert.Equal(request, await boardTask);
            Assert.Equal(reply, answer.Buff.ToArray());
        }

        [Fact]
        public void WriteWithoutSerialNumberFails()
        {
            Connect();

            // With m_sn unset, a WRITE fails with the no-serial message.
            Assert.False(helper.SendData(new BaseData { Code = CommCode.WRITE, lmAddr = 1, rAddr = 0x10, data = 5 }));
            Assert.Equal("未设置序列号", helper.Err);
            // The pause lets any stray bytes arrive, so Available == 0 shows that nothing reached
            // the wire.
            Thread.Sleep(200);
            Assert.Equal(0, board.Available);
        }

        [Fact]
        public void DownloadTextAndUnsetCodeBuffAreSentAsGiven()
        {
            var stream = Connect();
            // A BaseData with Code unset and bytes placed straight into Buff; those bytes must go
            // out verbatim.
            var raw = new BaseData();
            raw.Buff.AddRange(DataConvertUtils.hexStrToByte("7E 00 FF 24"));

            // Code STRING sends Data as plain ASCII with no envelope.
            Assert.True(helper.SendData(new BaseData { Code = CommCode.STRING, Data = "online_devices:$" }), helper.Err);
            Assert.True(helper.SendData(raw), helper.Err);

            // 16 is the length of "online_devices:$". Both sends arrive in order on one stream, so
            // reading 16 bytes and then 4 separates them.
            Assert.Equal("online_devices:$", Encoding.ASCII.GetString(ReadExactly(stream, 16)));
            Assert.Equal(DataConvertUtils.hexStrToByte("7E 00 FF 24"), ReadExactly(stream, 4));
        }

        [Fact]
        public void ReciveDataHandsTheBoardsBytesToTheHandler()
        {
            var stream = Connect();
            var message = Encoding.ASCII.GetBytes("HEART:0123456789$");
            var received = new List<byte>();
            var done = new ManualResetEventSlim();
            // The handler can be called several times and with several items per call, so it
            // accumulates under a lock, skips error items and signals once at least the message
            // length has arrived.
            ReadDataDelegate handler = datas =>
            {
                lock (received)
                {
                    received.AddRange(datas.Where(d => !d.IsErr).SelectMany(d => d.Buff));
                    if (received.Count >= message.Length)
                    {
                        done.Set();
                    }
                }
            };

            // Subscribing before the write means the handler is in place when the bytes come in.
            helper.ReciveData += handler;
            stream.Write(message, 0, message.Length);

            Assert.True(done.Wait(5000), "the handler got too little");
            helper.ReciveData -= handler;
            lock (received)
            {
                Assert.Equal(message, received.ToArray());
            }
        }

        [Fact]
        public void SendAndReadKeepsItsReplyFromASubscribedReader()
        {
            var stream = Connect();
            helper.m_sn = "ab12cd";
            var reply = DataConvertUtils.hexStrToByte("01 03 04 00 64 00 C8 BA 7A");
            var handed = new List<byte>();
            // This subscriber is present during SendAndRead, and the empty list afterwards shows
            // the reply went only to SendAndRead.
            helper.ReciveData += datas => { lock (handed) handed.AddRange(datas.SelectMany(d => d.Buff)); };
            Task.Factory.StartNew(() =>
            {
                ReadExactly(stream, "to_device:SN=AB12CD;Param=01030000000AC5CD;$".Length);
                stream.Write(reply, 0, reply.Length);
            }, TaskCreationOptions.LongRunning);

            var answer = helper.SendAndRead(new BaseData { Code = CommCode.READ, lmAddr = 1, rAddr = 0, data = 10 }, 500);

            Assert.Equal(reply, answer.Buff.ToArray());
            lock (handed)
            {
                Assert.Empty(handed);
            }
        }

        [Fact]
        public void TheReaderGoesOnForTheHandlerLeftAfterAnotherLeaves()
        {
            var stream = Connect();
            var received = new List<byte>();
            ReadDataDelegate leaving = datas => { };
            ReadDataDelegate staying = datas => { lock (received) received.AddRange(datas.Where(d => !d.IsErr).SelectMany(d => d.Buff)); };
            // Two handlers are added and the first is removed; the one left must still get every
            // message.
            helper.ReciveData += leaving;
            helper.ReciveData += staying;
            helper.ReciveData -= leaving;

            // Each reader loop the old code left blocked would take one message before it ended.
            foreach (var text in new[] { "HEART:1$", "HEART:2$", "HEART:3$" })
            {
                stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                // Each message is written 500 ms apart, so each tends to arrive as a separate
                // read, and all three must reach the handler in order.
                Thread.Sleep(500);
            }

            lock (received)
            {
                Assert.Equal("HEART:1$HEART:2$HEART:3$", Encoding.ASCII.GetString(received.ToArray()));
            }
        }

        [Fact]
        public void APeerThatClosesEndsTheReaderWithOneError()
        {
            Connect();
            var handed = new List<BaseData>();
            helper.ReciveData += datas => { lock (handed) handed.AddRange(datas); };

            // Closing the remote end makes the helper's reader see end of stream; the sleep gives
            // it time to react.
            board.Close();
            Thread.Sleep(500);

            lock (handed)
            {
                // The handler must have received exactly one item, marked as an error, and the
                // helper must report itself disconnected.
                Assert.True(Assert.Single(handed).IsErr);
            }
            Assert.False(helper.IsConnected);
        }

        [Fact]
        public void ConnectingToAClosedPortFailsWithErr()
        {
            // Stopping the listener first makes the connect to its port fail, and Err must explain
            // why.
            listener.Stop();

            Assert.False(helper.Connection());
            Assert.False(string.IsNullOrEmpty(helper.Err));
        }
    }
}
