/*
 * Contract with a pair of calls, one to prevent system sleep and one to allow it again.
 */
using Microsoft.Extensions.Logging;

namespace Application.Services;

public interface ISleepPreventionService
{
    void PreventSystemSleep();
    void AllowSystemSleep();
}
