/*
 * Looks up localized strings by key with optional named values, and lists or selects cultures,
 * reporting success.
 */
using System.Collections.Generic;

namespace BulletTime.Services
{
	public interface ILocalizationService
	{
		LocalizationStringBuilderBase GetString(string key, Dictionary<string, object> keys = null);
		string[] GetAvailableCultures();
		bool SelectCulture(string cultureName);
	}
}
