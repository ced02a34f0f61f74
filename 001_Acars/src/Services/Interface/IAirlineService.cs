/*
 * Loads and saves the airline collection as a whole.
 */
using Acars.Models;

namespace Acars.Services.Interface;

public interface IAirlineService
{
    AirlineCollection Load();
    void Save(AirlineCollection airlines);
}
