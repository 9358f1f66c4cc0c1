/*
 * Implements ILocalizationService with no resources: lookups return a builder that ignores Set, no
 * cultures are listed, and selecting any culture fails.
 */
using System.Collections.Generic;

namespace BulletTime.Services
{
	public class DummyLocalizationService : ILocalizationService
	{
		public LocalizationStringBuilderBase GetString(string key, Dictionary<string, object> keys = null)
		{
			return new LocalizationStringBuilder();
		}

		public string[] GetAvailableCultures()
		{
			return new string[0];
		}

		public bool SelectCulture(string cultureName)
		{
			return false;
		}

		private class LocalizationStringBuilder : LocalizationStringBuilderBase
		{
			public override LocalizationStringBuilderBase Set(string key, object value)
			{
				// Returning itself keeps chained Set calls working.
				return this;
			}
		}
	}
}
