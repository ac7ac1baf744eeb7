/*
 * Callers can check Supports on an advertisement to choose a handler, then await its HandleAsync.
 */
using IXNOLIO.AMA.Transport.Advertisements;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DongleTransport.Handler
{
    internal interface IAdvertisementHandler
    {
        Task HandleAsync(IAmaAdvertisement advertisement);

        bool Supports(IAmaAdvertisement advertisement);
    }
}
