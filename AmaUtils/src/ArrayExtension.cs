using System;

namespace AmaUtils
{
    public static class ArrayExtension
    {
        /// <summary>
        /// Copies length elements starting at start into a new array.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int start, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, start, result, 0, length);
            return result;
        }
    }
}
