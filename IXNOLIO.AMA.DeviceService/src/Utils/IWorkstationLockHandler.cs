/*
 * Single-method abstraction for locking the workstation, so callers can substitute an
 * implementation.
 */
namespace IXNOLIO.AMA.DeviceService.Utils
{
    interface IWorkstationLockHandler
    {
        void LockWorkStation();
    }
}
