/*
 * Internal contract for string storage by key: store, load and remove.
 */
namespace AMAP.Security
{
    internal interface IRegistryService
    {
        void Remove(string key);

        void Store(string key, string value);

        string Load(string key);
    }
}
