using System.Threading.Tasks;
using WerWirdMillionaer.Domain.Models;

namespace WerWirdMillionaer.Domain.Abstractions
{
    public interface IGameVariantRepository
    {
        Task<ActiveVariantResponse> GetActiveAsync();
        Task<VariantListResponse> ListAllAsync();

        Task<ActiveVariantResponse> FetchByIdAsync(int variantId);

        /// <summary>
        /// Pollt Customization frisch aus DB (GetOne Customization um sicherzugehen, dass Änderungen direkt zur Verfügung stehen).
        /// </summary>
        Task<CustomizationPollResponse> PollCustomizationAsync(int variantId);
    }
}
