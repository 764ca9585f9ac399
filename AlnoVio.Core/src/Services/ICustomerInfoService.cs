/*
 * A customer info contract: read the stored info, refresh it (optionally forced), save it with a
 * hash, get its time zone, and check whether the system time zone is valid.
 */
using System.Threading.Tasks;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    public interface ICustomerInfoService
    {
        CustomerInfo GetCustomerInfo();
        Task<bool> RefreshCustomerInfo(bool force = false);
        void SaveCustomerInfo(CustomerInfo customerInfo, string hash);
        string GetCustomerInfoTimeZone();
        bool IsSystemTimeZoneValid();
    }
}
