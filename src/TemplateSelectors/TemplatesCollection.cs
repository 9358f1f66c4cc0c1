/*
 * List type for TypeBasedTemplate entries, so XAML can declare them as the selector's Templates
 * content.
 */
using System.Collections.Generic;

namespace BulletTime.TemplateSelectors
{
    public class TemplatesCollection : List<TypeBasedTemplate>
    {
    }
}
