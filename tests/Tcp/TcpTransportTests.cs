/*
 * Drives the TCP target detector of the shared service directly. A test client connects to port
 * 8888 and sends pairme, and the test takes the resulting connection by swapping the detector's
 * PairingRequested handler for its own. The service's handler is restored at the end of each test.
 * Connect retries while the listener is not yet accepting, and TimeoutAfterSeconds turns a task
 * that does not finish in time into a failed assertion.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Connection;
using Tests.Service;
using Xunit;

namespace Tests.Tcp
{
    /// <summary>
    /// Runs against the TCP target detector of the running service (port 8888 is the service's),
    /// with its pairing handler swapped for the test's.
    /// </summary>
    [Collection("Service")]
    public class TcpTransportTests
    {
        public TcpTransportTests(ServiceFixture fixture)
        {
            // Getting the fixture's service makes sure it has started, and is listening, before
            // any test connects.
            Assert.NotNull(fixture.Service);
        }

        internal static TcpClient Connect()
        {
            // Retries every 100 ms; the exception filter lets the SocketException from attempt 50
            // propagate, so about 5 seconds of refused connections fail the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", 8888);
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public async Task PairmeRaisesPairingAndBytesFlowBothWays()
        {
            ITargetDetector detector = TransportFactory.GetInstance().GetTargetDetector();
            var servicePairing = detector.PairingRequested;
            var paired = new TaskCompletionSource<IConnection>();
            // The service's pairing handler is replaced so that the new connection reaches the
            // test.
            detector.PairingRequested = connection => { paired.TrySetResult(connection); return Task.CompletedTask; };
            using (var client = Connect())
            {
                var stream = client.GetStream();
                // The six ASCII bytes of pairme are what make the detector raise PairingRequested.
                stream.Write(Encoding.ASCII.GetBytes("pairme"), 0, 6);
                IConnection connection = await paired.Task.TimeoutAfterSeconds(5);
                var received = new TaskCompletionSource<byte[]>();
                connection.DataDelegate = data => received.TrySetResult(data);

                // Bytes sent by the connection must arrive unchanged at the client.
                await connection.SendAsync(new byte[] { 1, 0, 0, 0x12, 0, 0 });
                var buffer = new byte[6];
                Assert.Equal(6, stream.Read(buffer, 0, 6));
                Assert.Equal(new byte[] { 1, 0, 0, 0x12, 0, 0 }, buffer);
                // For TCP, both device IDs of the connection are the same.
                Assert.Equal(connection.DeviceId, connection.SystemDeviceId);

                // Bytes written by the client must reach the connection's DataDelegate.
                stream.Write(new byte[] { 2, 0, 0 }, 0, 3);
                Assert.Equal(new byte[] { 2, 0, 0 }, await received.Task.TimeoutAfterSeconds(5));
                connection.Dispose();
            }
            detector.PairingRequested = servicePairing;
        }

        [Fact]
        public async Task StopEndsTheConnectionOfAnIdleClient()
        {
            ITargetDetector detector = TransportFactory.GetInstance().GetTargetDetector();
            var servicePairing = detector.PairingRequested;
            var paired = new TaskCompletionSource<IConnection>();
            detector.PairingRequested = connection => { paired.TrySetResult(connection); return Task.CompletedTask; };
            using (var client = Connect())
            {
                client.GetStream().Write(Encoding.ASCII.GetBytes("pairme"), 0, 6);
                (await paired.Task.TimeoutAfterSeconds(5)).Dispose();

                // Restart must close the idle client's connection, which shows as a read returning
                // 0 bytes.
                detector.Restart();
                Assert.Equal(0, await client.GetStream().ReadAsync(new byte[1], 0, 1).TimeoutAfterSeconds(5));
            }
            detector.PairingRequested = servicePairing;
        }
    }

    internal static class TaskTimeout
    {
        public static async Task<T> TimeoutAfterSeconds<T>(this Task<T> task, int seconds)
        {
            // The assertion fails if the delay finishes first; otherwise the task's own result or
            // exception is returned.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
            return await task;
        }
    }
}
