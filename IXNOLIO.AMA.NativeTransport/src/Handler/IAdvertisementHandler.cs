/*
 * Handler contract: Supports decides whether an advertisement is accepted, and HandleAsync
 * processes it asynchronously.
 */
using System.Threading.Tasks;
using IXNOLIO.AMA.NativeTransport.Advertisements;

namespace IXNOLIO.AMA.NativeTransport.Handler
{
	interface IAdvertisementHandler
	{
		bool Supports(AmaAdvertisement advertisement);

		Task HandleAsync(AmaAdvertisement advertisement);
	}
}
