namespace TortaRix.Selfie.Internal
{
    /// <summary>
    /// What the tracker needs to know of the device's speed.
    /// </summary>
    static class DeviceInfo
    {
        /// <summary>
        /// Steps of the benchmark loop, which the platform runs 100 times.
        /// </summary>
        const int kBenchmarkIterations = 100000;

        /// <summary>
        /// Seconds the benchmark may take on a high performance device.
        /// </summary>
        const float kHighPerformanceScore = 1.0f;

        static bool? s_IsHighPerformanceDevice = null;

        /// <summary>
        /// Measured on first use with the platform's CPU benchmark and kept after that.
        /// </summary>
        public static bool isHighPerformanceDevice
        {
            get
            {
                if (s_IsHighPerformanceDevice == null)
                    s_IsHighPerformanceDevice = TortaRix.Selfie.Tools.FaceTracker.platform.GetCpuScore(kBenchmarkIterations) < kHighPerformanceScore;
                return s_IsHighPerformanceDevice.Value;
            }
        }
    }
}
