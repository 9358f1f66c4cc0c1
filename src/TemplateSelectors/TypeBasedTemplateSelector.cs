/*
 * Chooses a DataTemplate by the runtime type of the bound item. For a TreeNode, the type of its
 * Data is used instead. The first entry whose Type is the item's type or a base type or interface
 * of it wins. A specific type must therefore be listed before its base type to be chosen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using BulletTime.Controls;

namespace BulletTime.TemplateSelectors
{
    /// <summary>
    /// Lets the template be written as element content rather than as a DataTemplate attribute.
    /// </summary>
    [ContentProperty("DataTemplate")]
    public class TypeBasedTemplate
    {
        public Type Type { get; set; }
        public DataTemplate DataTemplate { get; set; }
    }


    [ContentProperty("Templates")]
    public class TypeBasedTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var treeNode = item as TreeNode;
            Type itemType;
            if (treeNode != null)
            {
                itemType = treeNode.Data.GetType();
            }
            else
            {
                itemType = item?.GetType();
            }

            // A null item, or no matching entry, returns null.
            if (itemType == null)
                return null;

            var template = Templates.FirstOrDefault(x => x.Type.IsAssignableFrom(itemType));
            if (template != null)
                return template.DataTemplate;

            return null;
        }


        public TemplatesCollection Templates { get; } = new TemplatesCollection();
    }
}
