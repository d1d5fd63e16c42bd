/*
 * Drives the donation prompts and exposes the first launch date, the incitation mode start date
 * and the last display date, each of them nullable.
 */
using System;
using System.Threading.Tasks;

namespace Podcasts.Services
{
    public interface IIncitationToDonateService
    {
        Task ManageIncitationToDonateAsync();

        DateTime? GeFirstLaunchDate();

        bool IsInIncitationMode { get; }

        DateTime? IncitationModeStartDate { get; }

        DateTime? LastDisplayDate { get; }
    }
}
