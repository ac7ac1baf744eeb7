/*
 * Models an enrollment protocol as a type holding a string, with three predefined values; two
 * instances are equal when their Value strings match.
 */
using Newtonsoft.Json;

namespace Fallback.GARTARO
{
    public class EnrollmentProtocol
    {
        /// <summary>
        /// Each access creates a new instance, so comparisons must go through Equals, not reference
        /// identity.
        /// </summary>
        public static EnrollmentProtocol Scep => new EnrollmentProtocol("SCEP");
        public static EnrollmentProtocol Ces => new EnrollmentProtocol("CES");
        public static EnrollmentProtocol Cmp => new EnrollmentProtocol("CMP");

        private EnrollmentProtocol(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is EnrollmentProtocol o))
            {
                return false;
            }

            return Value.Equals(o.Value);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
