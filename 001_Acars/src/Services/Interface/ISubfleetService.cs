/*
 * Loads and saves the subfleet collection as a whole.
 */
using Acars.Models;

namespace Acars.Services.Interface;

public interface ISubfleetService
{
    SubfleetCollection Load();
    void Save(SubfleetCollection subfleets);
}
