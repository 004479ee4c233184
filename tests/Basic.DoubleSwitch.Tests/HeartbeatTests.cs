/*
 * Checks the heartbeat link between nodes: 21-byte frames made of three 250 header bytes, two
 * status bytes, an eight-byte DateTime.ToBinary time and the sender's IP as an Int64.
 * TcpServiceClass turns received frames into Program.TcpIpState and Program.BackupIsRun, skipping
 * junk before a header and waiting for a whole frame, and a disconnect clears both flags.
 * NetSendClass retries its listen until the port is free, and a whole node started as a process
 * sends one frame per second to its peer's port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Basic.DoubleSwitch.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public void ClientFramesSetPeerStateAndDisconnectClearsIt()
        {
            // The last argument is the frame length, 21 bytes.
            TcpServiceClass server = new TcpServiceClass("127.0.0.1", 18931, 21);
            server.Start();
            TcpClientClass client = new TcpClientClass("127.0.0.1", 18931, 21);
            try
            {
                client.Start();
                Assert.True(Node.WaitFor(() => client.socket.IsConnected, 5));
                // 18 payload bytes after the three header bytes make up the 21-byte frame, so
                // payload byte 1 ends up at frame byte 4, the byte that sets BackupIsRun in the
                // server test below.
                byte[] payload = new byte[18];
                payload[1] = 1;
                client.Send(payload);
                // Any received frame sets TcpIpState; payload byte 1 set to 1 also sets
                // BackupIsRun.
                Assert.True(Node.WaitFor(() => Program.TcpIpState && Program.BackupIsRun, 5));
                // The next frame clears byte 1; the connection stays up, so TcpIpState has to
                // remain true.
                payload[0] = 1;
                payload[1] = 0;
                client.Send(payload);
                Assert.True(Node.WaitFor(() => !Program.BackupIsRun, 5));
                Assert.True(Program.TcpIpState);
            }
            finally
            {
                client.Stop();
            }
            // After the client disconnects, the server clears both flags.
            Assert.True(Node.WaitFor(() => !Program.TcpIpState && !Program.BackupIsRun, 5));
            server.Stop();
        }

        [Fact]
        public void ServerSkipsBytesBeforeAFrameAndWaitsForAWholeFrame()
        {
            TcpServiceClass server = new TcpServiceClass("127.0.0.1", 18932, 21);
            server.Start();
            // Cleared by hand because the statics may still be set from an earlier test.
            Program.TcpIpState = false;
            Program.BackupIsRun = false;
            using (TcpClient peer = new TcpClient("127.0.0.1", 18932))
            {
                NetworkStream stream = peer.GetStream();
                byte[] frame = new byte[21];
                frame[0] = frame[1] = frame[2] = 250;
                frame[4] = 1;
                // Three bytes that are not a header must be skipped.
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                // Only 10 of the 21 frame bytes are sent, and after half a second no state may
                // have changed.
                stream.Write(frame, 0, 10);
                System.Threading.Thread.Sleep(500);
                Assert.False(Program.TcpIpState);
                // The remaining 11 bytes complete the frame, so both flags are expected to be set.
                stream.Write(frame, 10, 11);
                Assert.True(Node.WaitFor(() => Program.TcpIpState && Program.BackupIsRun, 5));
            }
            // Disposing the client closes the connection, which must clear TcpIpState.
            Assert.True(Node.WaitFor(() => !Program.TcpIpState, 5));
            server.Stop();
        }

        [Fact]
        public void NetSendListensOnceItsPortIsFreedAndAgainAfterARestart()
        {
            ConfigClass.isbackup = "1";
            ConfigClass.BackupZbj = "1";
            ConfigClass.dbabnormalchg = "0";
            ConfigClass.IP1 = "127.0.0.1";
            ConfigClass.IP2 = "127.0.0.2";
            ConfigClass.Port1 = "18933";
            ConfigClass.Port2 = "18934";
            BackUpMainClass.progmagClass = new ProgSwitchClass();
            NetSendClass netsend = new NetSendClass();
            // 端口被占用时监听失败，空出后每秒的重试中监听成功
            TcpListener other = new TcpListener(IPAddress.Parse("127.0.0.1"), 18933);
            other.Start();
            netsend.Start();
            try
            {
                System.Threading.Thread.Sleep(2000);
                other.Stop();
                // Once the port is released, a later retry has to succeed within ten seconds.
                Assert.True(Node.WaitFor(() => StartupTests.Listens("127.0.0.1", 18933), 10));
                // 停止后再启动，重新监听
                netsend.Stop();
                // Stop must close the listener, so the port stops accepting.
                Assert.True(Node.WaitFor(() => !StartupTests.Listens("127.0.0.1", 18933), 5));
                netsend.Start();
                Assert.True(Node.WaitFor(() => StartupTests.Listens("127.0.0.1", 18933), 10));
            }
            finally
            {
                netsend.Stop();
            }
        }

        [Fact]
        public void RunningNodeSendsOneFrameASecondToItsPeer()
        {
            // Stands in for the peer on IP2 and Port2, which is where the node connects.
            TcpListener peer = new TcpListener(IPAddress.Parse("127.0.0.2"), 18942);
            peer.Start();
            using (Node node = new Node("IP1=127.0.0.1", "IP2=127.0.0.2", "Port1=18941", "Port2=18942").Start())
            {
                using (TcpClient conn = AcceptWithin(peer, 20))
                {
                    NetworkStream stream = conn.GetStream();
                    stream.ReadTimeout = 5000;
                    // The first frame only sets the time reference; three more frames at one per
                    // second take about three seconds, which the 2.4 to 3.6 range allows for.
                    byte[] frame = ReadFrame(stream);
                    DateTime first = DateTime.Now;
                    for (int i = 0; i < 3; i++)
                    {
                        frame = ReadFrame(stream);
                    }
                    double seconds = (DateTime.Now - first).TotalSeconds;
                    Assert.InRange(seconds, 2.4, 3.6);
                    Assert.Equal(new byte[] { 250, 250, 250 }, new[] { frame[0], frame[1], frame[2] });
                    // 没有列出程序时 ProgIsRun 为真：字节0为0，字节1为1
                    Assert.Equal(0, frame[3]);
                    Assert.Equal(1, frame[4]);
                    // Bytes 5 to 12 hold the send time as DateTime.ToBinary; it must lie within
                    // the last three seconds, with up to one second of clock skew allowed.
                    DateTime sent = DateTime.FromBinary(BitConverter.ToInt64(frame, 5));
                    Assert.InRange((DateTime.Now - sent).TotalSeconds, -1, 3);
                    // Bytes 13 to 20 hold IP1 as an Int64, read back with the IPAddress(long)
                    // constructor.
                    Assert.Equal(IPAddress.Parse("127.0.0.1"), new IPAddress(BitConverter.ToInt64(frame, 13)));
                }
            }
            peer.Stop();
        }

        private static TcpClient AcceptWithin(TcpListener listener, int seconds)
        {
            // Waits on Pending so a node that never connects fails the test instead of blocking
            // AcceptTcpClient forever.
            Assert.True(Node.WaitFor(() => listener.Pending(), seconds), "节点未连接对端");
            return listener.AcceptTcpClient();
        }

        private static byte[] ReadFrame(NetworkStream stream)
        {
            byte[] frame = new byte[21];
            int n = 0;
            // A read may return fewer bytes than asked, so the loop continues until the 21 bytes
            // are in; a return of 0 means the peer has closed the connection.
            while (n < frame.Length)
            {
                int r = stream.Read(frame, n, frame.Length - n);
                Assert.True(r > 0, "连接已断开");
                n += r;
            }
            return frame;
        }
    }
}
