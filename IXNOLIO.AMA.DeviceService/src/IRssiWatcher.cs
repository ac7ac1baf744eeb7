/*
 * Watch takes signal strength readings, Reset and Adjust move the baseline, and
 * RssiDroppedCallback receives drop notifications.
 */
using System;

namespace IXNOLIO.AMA.DeviceService
{
    public interface IRssiWatcher
    {
        Action RssiDroppedCallback { get; set; }

        void Reset();
        void Adjust();
        void Watch(short signalStrength);
    }
}
