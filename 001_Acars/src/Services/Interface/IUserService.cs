/*
 * Loads and saves the single User record.
 */
using Acars.Models;

namespace Acars.Services.Interface;

public interface IUserService
{
    User Load();
    void Save(User user);
}
