/*
 * Declares a holder that enumerates the AddressableEntry items it carries.
 */
using System.Collections.Generic;

namespace Magic.Packages.MelraDex.Runtime
{
    public interface IAddressableHolder
    {
        public IEnumerable<AddressableEntry> GetAddressableAssets();
    }
}
