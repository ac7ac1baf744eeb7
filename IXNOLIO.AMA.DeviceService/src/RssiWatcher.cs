/*
 * Turns a stream of signal strength readings into a baseline, and fires RssiDroppedCallback when
 * the smoothed signal falls too far below it. Watch first feeds readings to CalculateBaseRssi
 * until enough exist for a trimmed-mean baseline and a percentage threshold; after that each
 * reading is smoothed by DenoiseSignal and compared with the baseline. A drop beyond the threshold
 * triggers recalibration and the callback, while a rise of more than 1.0 moves the baseline up
 * through Adjust. Reset starts calibration over.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using IXNOLIO.AMA.DeviceService.Utils;
using NLog;

namespace IXNOLIO.AMA.DeviceService
{
    public class RssiWatcher : IRssiWatcher
    {
        private static readonly Logger RssiLog = LogManager.GetLogger("RSSIValues");
        /// <summary>
        /// Static, so every RssiWatcher instance shares this one lock around its own queue; a Mutex
        /// must be released on the thread that took it.
        /// </summary>
        private static Mutex signalQueueMutex = new Mutex();
        private readonly bool shouldLog;
        /// <summary>
        /// Between DenoiseSignal calls it holds LENGTH_OF_DENOISE_QUEUE - 1 recent readings; each
        /// call adds one, works on the full queue and removes the oldest.
        /// </summary>
        private readonly Queue<double> signalQueue = new Queue<double>(Options.LENGTH_OF_DENOISE_QUEUE);
        private bool waitingForInitialRssiValues = true;
        private double initialRssi;
        private double lastDenoisedRssi;
        private readonly List<double> initialRssiValues = new List<double>();
        public double Threshold { get; private set; }

        public Action RssiDroppedCallback { get; set; }

        public RssiWatcher()
        {
            shouldLog = Convert.ToBoolean(ConfigurationManager.AppSettings["logRssi"]);
        }

        public void Reset()
        {
            waitingForInitialRssiValues = true;
            signalQueueMutex.WaitOne();
            signalQueue.Clear();
            signalQueueMutex.ReleaseMutex();
            initialRssiValues.Clear();
            lastDenoisedRssi = 0;
        }

        public void Adjust()
        {
            // Zero means no reading has been smoothed since construction or Reset, so there is no
            // value to adjust to.
            if (lastDenoisedRssi == 0)
            {
                return;
            }

            initialRssiValues.Clear();
            // Fills the sample list with the last smoothed value, also feeding it into the denoise
            // queue each time; the extra call after the loop finds the list full and computes a
            // baseline equal to lastDenoisedRssi, with a fresh threshold.
            while (initialRssiValues.Count < Options.NUMBER_OF_INITIAL_RSSI_VALUES)
            {
                CalculateBaseRssi(lastDenoisedRssi);
            }
            CalculateBaseRssi(lastDenoisedRssi);
        }

        public void Watch(short signalStrength)
        {
            if (waitingForInitialRssiValues)
            {
                // Calibration takes one call more than NUMBER_OF_INITIAL_RSSI_VALUES: readings are
                // stored until the list is full, and the next call computes the baseline without
                // storing its own reading.
                CalculateBaseRssi(signalStrength);
                return;
            }

            lastDenoisedRssi = DenoiseSignal(signalStrength);

            var currentRssiDelta = Math.Abs(initialRssi - lastDenoisedRssi);

            // mean rssi *greater* then current rssi means, that the device has *more* noise, as signal got weaker.
            if (initialRssi > lastDenoisedRssi && currentRssiDelta > Threshold)
            {
                if (shouldLog)
                {
                    RssiLog.Trace($"Threshold exceeded: Current delta is {currentRssiDelta}, allowed delta is {Threshold}");
                }

                // force recalc of initial rssis.
                waitingForInitialRssiValues = true;

                // initialRssiValues is not cleared here, so the trimmed values kept from the last
                // calibration stay in the list, and only enough new readings to refill it are
                // gathered before the next baseline.
                RssiDroppedCallback?.Invoke();
            }
            else if (initialRssi < lastDenoisedRssi && currentRssiDelta > 1.0)
            {
                if (shouldLog)
                {
                    RssiLog.Trace("Rssi got stronger, will re-adjust base-rssi.");
                }
                Adjust();
            }
        }

        private void CalculateBaseRssi(double signalStrength)
        {
            if (initialRssiValues.Count < Options.NUMBER_OF_INITIAL_RSSI_VALUES)
            {
                initialRssiValues.Add(signalStrength);
                DenoiseSignal(signalStrength);
            }
            else
            {
                // Trims about 30 percent from each end: with 10 stored values, Round(3.0) = 3, the
                // sort lets the 3 highest and the 3 lowest go, and the middle 4 are averaged.
                int removeFromList = Convert.ToInt32(Math.Round(Options.NUMBER_OF_INITIAL_RSSI_VALUES * 0.3));
                initialRssiValues.Sort();
                initialRssiValues.RemoveRange(Options.NUMBER_OF_INITIAL_RSSI_VALUES - removeFromList, removeFromList);
                initialRssiValues.RemoveRange(0, removeFromList);
                initialRssi = initialRssiValues.Average();

                // set threshold in percent.
                double rssiDropPercentage = Options.PERCENTAGE_THRESHOLD;
                try
                {
                    // A missing setting makes Int32.Parse throw, and so does a non-integer one;
                    // either way the exception is swallowed and PERCENTAGE_THRESHOLD stays.
                    rssiDropPercentage = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["rssiDropPercentage"]);
                }
                catch (Exception)
                {
                }

                // rssiDropPercentage is a double, so the division is not truncated; a baseline of
                // -80 with 15 percent gives 80 * 0.15 = 12.
                Threshold = Math.Abs(initialRssi) * (rssiDropPercentage / 100);

                waitingForInitialRssiValues = false;
            }
        }

        private double DenoiseSignal(double signalStrength)
        {
            signalQueueMutex.WaitOne();
            signalQueue.Enqueue(signalStrength);
            // On the first call after Reset the queue is empty, so the single reading is repeated
            // until the queue is full; later calls need no padding.
            while (signalQueue.Count < Options.LENGTH_OF_DENOISE_QUEUE)
            {
                signalQueue.Enqueue(signalStrength);
            }

            // Peek gives the oldest queued reading, so the Kalman part reflects the value about to
            // be dropped; a new filter is built on every call.
            var unfilteredValue = signalQueue.Peek();
            var kalmanFilter = new KalmanFilter();
            var kalmanFilteredValue = kalmanFilter.ApplyFilter(unfilteredValue);

            var queuedValues = signalQueue.ToArray();
            SignalFilter signalFilter = new SignalFilter();
            var filteredQueue = signalFilter.MovingAverageFilter(queuedValues, Options.LENGTH_OF_DENOISE_QUEUE);
            var averageValue = filteredQueue.Average();

            if (shouldLog)
            {
                RssiLog.Trace($"{signalStrength:0.00};{((kalmanFilteredValue + averageValue) / 2):0.00}");
            }

            // Removing the oldest value keeps the queue one short of full between calls.
            signalQueue.Dequeue();
            signalQueueMutex.ReleaseMutex();

            // The result is the mean of the Kalman-filtered oldest reading and the average of the
            // moving-average output over the whole queue.
            return (kalmanFilteredValue + averageValue) / 2;
        }
    }
}
