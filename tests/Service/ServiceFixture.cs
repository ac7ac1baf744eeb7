using System;
using System.Collections.Generic;
using AMAP.Security;
using IXNOLIO.AMA.DeviceService;
using IXNOLIO.AMA.DeviceService.IPC.Server;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// One service for all tests that need it, started as the program's "debug" start does (with
    /// the TCP transport from the test's App.config).
    /// </summary>
    public class ServiceFixture
    {
        private static readonly Lazy<BleService> Started = new Lazy<BleService>(() =>
        {
            KeyStore.IxnolioRegistrySubKey = @"SOFTWARE\AirID VIRTUAL";
            var service = new BleService();
            service.Start(new string[0]);
            return service;
        });

        internal BleService Service => Started.Value;
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// A pipe connection carrying one request; keeps what the service writes back.
    /// </summary>
    internal class FakePipe : IPipeStreamWrapper
    {
        private readonly byte[] request;

        public FakePipe(byte[] request, string user = "SYSTEM")
        {
            this.request = request;
            User = user;
        }

        public string User { get; }

        public List<byte[]> Written { get; } = new List<byte[]>();

        public byte[] ReadAll() => request;

        public void Write(byte[] data) => Written.Add(data);

        public string GetClientUserName() => User;
    }
}
