/*
 * Loads the Settings; Save takes no argument, unlike the other services.
 */
using Acars.Models;

namespace Acars.Services.Interface;

public interface ISettingsService
{
    Settings Load();
    void Save();
}
