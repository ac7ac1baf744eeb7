using System.Linq;

namespace IXNOLIO.AMA.Transport
{
    /// <summary>
    /// Finds devices offering the service and pairing requests, and controls how visible the phone
    /// is to them.
    /// </summary>
    public interface ITargetDetector
    {
        /// <summary>
        /// Returns a Task so the detector can await handling of the found connection.
        /// </summary>
        TransportDelegates.AmaServiceProviderDetectedDelegate ServiceProviderDetected { get; set; }

        TransportDelegates.PairingRequestedDelegate PairingRequested { get; set; }

        void Start();

        void Stop();

        /// <summary>
        /// Restarting the detector without changing anything else. Useful if the target start transmitting other 
        /// data between ama connection. 
        /// </summary>
        void Restart();

        /// <summary>
        /// Make the phone visible even is an other device says it is connected.
        /// This method use the base visible bit from the ama ble adv data. 
        /// </summary>
        void MakeVisible();

        /// <summary>
        /// Make the phone invisible.
        /// This method use the ble connectable bit. 
        /// </summary>
        void MakeInvisible();
    }
}
