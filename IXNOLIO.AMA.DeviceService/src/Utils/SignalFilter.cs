namespace IXNOLIO.AMA.DeviceService.Utils
{
    /// <summary>
    /// Frame averages over consecutive samples without padding.
    /// </summary>
    class SignalFilter
    {
        /// <summary>
        /// use sliding window average filter to smooth out the data
        /// </summary>
        /// <param name="noisyData">array of noisy data</param>
        /// <param name="frameSize">number of values to average</param>
        /// <returns>smoothed data</returns>
        public double[] MovingAverageFilter(double[] noisyData, int frameSize)
        {
            double sum = 0;
            // Output has Length - frameSize + 1 entries, e.g. 10 samples with frameSize 3 give 8
            // averages; frameSize above Length makes a negative size and throws.
            double[] result = new double[noisyData.Length - frameSize + 1];

            for (int i = 0; i <= noisyData.Length - frameSize; i++)
            {
                for (int j = 0; j < frameSize; j++)
                    sum = sum + noisyData[i + j];

                result[i] = sum / frameSize;
                // Reset so each window is summed from scratch.
                sum = 0;
            }

            return result;
        }
    }
}
