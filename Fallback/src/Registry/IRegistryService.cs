namespace Fallback.Registry
{
    public interface IRegistryService
    {
        /// <summary>
        /// Removes the specified key from registry.
        /// </summary>
        /// <param name="key">The key.</param>
        void Remove(string key);

        /// <summary>
        /// Stores the specified key and value to registry.
        /// </summary>
        void Store(string key, string value);

        /// <summary>
        /// Returns an untyped value; callers must cast it to the type that was stored.
        /// </summary>
        object Load(string key);
    }
}
