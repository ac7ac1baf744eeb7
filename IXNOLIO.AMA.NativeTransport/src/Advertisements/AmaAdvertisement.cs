/*
 * Derives an advertisement's identity from its service UUIDs, splitting a matching UUID into a
 * machine part and a device id, or falling back to the Bluetooth address; the subclasses reuse
 * this parsing through the base constructor.
 */
using System;
using System.Collections.Generic;

using IXNOLIO.AMA.Transport.Advertisements;
using AmaUtils.BLE;
using Windows.Devices.Bluetooth.Advertisement;

namespace IXNOLIO.AMA.NativeTransport.Advertisements
{
	public class AmaAdvertisement : IAmaAdvertisement
	{
		private static readonly string ScanGuid = GuidService.GetInstance().ScanGuidAsString();
		private static readonly string KeepAliveGuid = GuidService.GetInstance().KeepAliveGuidAsString();

		public AmaAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleArgs)
		{
			FromBleAdvertisement(bleArgs);
		}

		public string DeviceId { get; set; }

		public string MachinePart { get; set; }

		public ulong BluetoothAddress { get; set; }

		public short Rssi { get; set; }

		public void FromBleAdvertisement(BluetoothLEAdvertisementReceivedEventArgs eventArgs)
		{
			if (eventArgs == null)
			{
				return;
			}

			var advertisement = eventArgs.Advertisement;

			var containedUuids = advertisement.ServiceUuids;

			// The first 24 characters of a hyphenated GUID string are its first four groups plus a
			// hyphen, so only the last 12-digit group may differ.
			var uuid = AmaUtils.SystemConfiguration.GetInstance().SystemUuid.ToString().Substring(0, 24);

			var filteredUuids = new List<Guid>();
			foreach (var guid in containedUuids)
			{
				if (guid.ToString().Contains(ScanGuid) || guid.ToString().Contains(KeepAliveGuid) || guid.ToString().Contains(uuid))
				{
					filteredUuids.Add(guid);
					// Only the first matching UUID is kept.
					break;
				}
			}

			if (filteredUuids.Count > 0)
			{
				var match = filteredUuids[0].ToString();
				// In a 36-character GUID string, characters from 24 on are the final 12 hex
				// digits, and the first 24 become MachinePart.
				DeviceId = match.Substring(24);
				MachinePart = match.Substring(0, 24);
			}
			else
			{
				DeviceId = eventArgs.BluetoothAddress.ToString();
			}

			BluetoothAddress = eventArgs.BluetoothAddress;
			Rssi = eventArgs.RawSignalStrengthInDBm;
		}
	}
}
