namespace AmaUtils
{
    /// <summary>
    /// String settings of the product.
    /// </summary>
    public interface IRegistryService
    {
        /// <summary>
        /// Returns an empty string when the value is not set.
        /// </summary>
        string Load(string name);

        void Store(string name, string value);

        void Remove(string name);
    }
}
