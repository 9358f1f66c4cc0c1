/*
 * Pairs a culture's name with the WPF resource dictionary holding its entries, both fixed at
 * construction.
 */
using System.Windows;

namespace BulletTime.Services
{
	public class LocalizationResourceSet
	{
		public string CultureName { get; }
		public ResourceDictionary Resources { get; }

		public LocalizationResourceSet(string cultureName, ResourceDictionary resources)
		{
			CultureName = cultureName;
			Resources = resources;
		}
	}
}
