using System;

namespace IXNOLIO.AMA.DeviceService.Utils
{
    /// <summary>
    /// One-dimensional Kalman filter; every property is a scalar even where its name or comment
    /// says vector or matrix.
    /// </summary>
    class KalmanFilter
    {
        #region Parameters
            public double ProcessNoise { get; set; } = 0.01;
            public double MeasurementNoise { get; set; } = 5; // bigger value -> much smoothed
            public double StateVector { get; set; } = 1;      // A (1 x n)
            public double MeasurementVector { get; set; } = 1;//C (n x 1)
            public double ControlVector { get; set; } = 0;       // Bu (1 x n)
        #endregion

        /// <summary>
        /// State is static, so all instances share one estimate and covariance; a second filter
        /// would disturb the first.
        /// </summary>
        private static double noiseFreeSignal = 0;
        private static double covariance = 0;

        /// <summary>
        /// Apply a Kalman Filter to previous filter value
        /// </summary>
        /// <param name="noisyInput">noisy value</param>
        /// <returns>smoothed value</returns>
        public double ApplyFilter(double noisyInput)
        {
            // Zero doubles as the "not yet started" marker, so an estimate that lands exactly on 0
            // re-seeds from the next input.
            if (noiseFreeSignal.Equals(0))
            {
                // initial conditions, and first calibration
                noiseFreeSignal = (1 / MeasurementVector) * noisyInput;
                // Seeding with R gives P = 5 by default; with Q = 0.01 the first gain is 5.01 /
                // 10.01, about 0.5.
                covariance = (1 / MeasurementVector) * MeasurementNoise * (1 / MeasurementVector);
            }
            else
            {
                // System state update equation (time update equation): x(k+1) <- Ax(k) + Bu(k)
                double futureNoiseFreeSignal = StateVector * noiseFreeSignal + ControlVector;

                // System state uncertainty (error covariance time update equation): P(k+1) <- AP(k)AT + Q(k)
                double futureCovariance = StateVector * covariance * StateVector + ProcessNoise;

                // Kalman gain (measurement update equation): K(k+1) <- P(k+1)HT (HP(k+1)HT + R)^-1
                double gain = futureCovariance * MeasurementVector * (1d / (MeasurementVector * futureCovariance * MeasurementVector + MeasurementNoise));

                // Optimal system state estimation: x(k+1) <- x(k+1) + gain(K(k+1)(y(k+1) — Hx(k+1)))
                noiseFreeSignal = futureNoiseFreeSignal + gain * (noisyInput - MeasurementVector * futureNoiseFreeSignal);

                // Update P which is used in the next iteration: P(k) <- P(k+1) - gain(HP(k+1))
                covariance = futureCovariance - gain * MeasurementVector * futureCovariance;
            }

            // Each call returns the updated estimate; with the default R the output follows the
            // input slowly.
            return noiseFreeSignal;
        }
    }
}
