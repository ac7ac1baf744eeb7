/*
 * Adds and removes 100 sessions for 200 rounds on one task while the test thread keeps calling
 * CheckExpiration, then adds all of them once more. Waiting on the task surfaces any exception
 * thrown on it. The final count of 100 shows that the purge running alongside neither lost nor
 * duplicated sessions.
 */
using System.Linq;
using System.Threading.Tasks;
using IXNOLIO.AMA.DongleTransport.Connection;
using IXNOLIO.AMA.Transport.Cache;
using Xunit;

namespace Tests.Transport
{
    public class AmaSessionCacheTests
    {
        [Fact]
        public void SessionsAddedAndRemovedWhileThePurgeRunsAreKeptApart()
        {
            var cache = new AmaSessionCache();
            var sessions = Enumerable.Range(0, 100).Select(i => new HciConnection { DeviceId = "device" + i }).ToList();
            var caller = Task.Run(() =>
            {
                for (int round = 0; round < 200; round++)
                {
                    sessions.ForEach(cache.AddSession);
                    sessions.ForEach(session => cache.Remove(session.DeviceId));
                }

                sessions.ForEach(cache.AddSession);
            });
            while (!caller.IsCompleted)
            {
                cache.CheckExpiration();
            }

            caller.Wait();
            Assert.Equal(100, cache.GetAllSessions().Count());
        }
    }
}
