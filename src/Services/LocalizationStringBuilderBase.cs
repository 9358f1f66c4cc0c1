/*
 * Base for fluent string builders filled through Set. The implicit conversion lets a builder be
 * used wherever a string is expected, by calling ToString.
 */
using Prism.Events;

namespace BulletTime.Services
{
    public abstract class LocalizationStringBuilderBase
    {
        public abstract LocalizationStringBuilderBase Set(string key, object value);
        
        public static implicit operator string(LocalizationStringBuilderBase builder)
        {
            return builder.ToString();
        }
    }
}
