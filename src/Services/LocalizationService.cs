/*
 * Switches the WPF application's UI language at run time. The constructor pulls every merged
 * resource dictionary whose source path contains "Localization" out of the application resources
 * and keeps each as a culture named by its Localization.CurrentCultureName entry. The "English"
 * one becomes the default and stays merged at index 0, and a selected non-default culture is
 * inserted at index 1 so its entries take precedence over the default's. The selected name is
 * saved through ConfigurationService and restored at startup. String lookups use a flat key table
 * filled from the default culture and overlaid with the current one, and after each switch every
 * binding in every open window is refreshed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BulletTime.Services
{
    public class LocalizationService : ILocalizationService
	{
		private static string CurrentCultureConfigKey = "CurrentCulture";

		class LocalizationStringBuilder : LocalizationStringBuilderBase
		{
			private readonly string _template;
			private readonly bool _isStatic;
			private readonly CultureInfo _culture;
			private readonly Dictionary<string, object> _keys;

			public LocalizationStringBuilder(string template, bool isStatic, CultureInfo culture)
			{
				_template = template;
				// GetString always passes false, so only a missing or blank template makes the
				// builder static; such a builder ignores Set and renders as an empty string.
				_isStatic = isStatic || String.IsNullOrWhiteSpace(template);
				_culture = culture;
				if (!_isStatic)
				{
					_keys = new Dictionary<string, object>();
				}
			}

			public override LocalizationStringBuilderBase Set(string key, object value)
			{
				if (_isStatic)
				{
					return this;
				}

				// Setting the same key again keeps the last value.
				_keys[key] = value;
				return this;
			}

			public override String ToString()
			{
				var result = _template;
				if (_isStatic)
				{
					return String.Empty;
				}

				foreach (var entry in _keys)
				{
					// For example, the template "{count} files" with count = 1.5 under a culture
					// using a comma decimal separator becomes "1,5 files"; placeholders without an
					// entry stay as literal text.
					result = result.Replace("{" + entry.Key + "}", Convert.ToString(entry.Value, _culture));
				}
				return result;
			}

			public static implicit operator string(LocalizationStringBuilder builder)
			{
				return builder.ToString();
			}
		}

		private readonly LocalizationResourceSet _defaultCulture;
		private LocalizationResourceSet _currentCulture;
		private readonly List<LocalizationResourceSet> _availableCultures = new List<LocalizationResourceSet>();
		/// <summary>
		/// Maps keys, with any "Localization." prefix removed, to templates; entries are
		/// overwritten but never removed, so keys that only the default culture defines fall back
		/// to English.
		/// </summary>
		private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
		private readonly ConfigurationService _configurationService;

		public LocalizationService(ConfigurationService configurationService)
		{
			_configurationService = configurationService;
			LoadAvailableCultures();
			_defaultCulture = _availableCultures.FirstOrDefault(x => x.CultureName == "English");

			// Without an English dictionary the service stays inert: nothing is merged back, no
			// strings are loaded and the saved culture is ignored.
			if (_defaultCulture == null)
			{
				return;
			}

			// Index 0 puts the default first, so a culture inserted after it wins on key
			// conflicts.
			Application.Current.Resources.MergedDictionaries.Insert(0, _defaultCulture.Resources);
			LoadInternalStrings(_defaultCulture);

			string cultureName;
			// With no saved setting, SelectCulture is never called, so _currentCulture stays null
			// and nothing is written to the configuration.
			if (configurationService.TryReadSetting(CurrentCultureConfigKey, out cultureName))
			{
				// An unknown saved name falls back to English, which also overwrites the saved
				// setting.
				if (!SelectCulture(cultureName))
				{
					SelectCulture(_defaultCulture.CultureName);
				}
			}
		}

		private void LoadAvailableCultures()
		{
			// Without an application no cultures are found, so the constructor returns early.
			if (Application.Current == null) return;

			// ToArray takes a snapshot because matching dictionaries are removed from the
			// collection inside the loop.
			foreach (var child in Application.Current.Resources.MergedDictionaries.ToArray())
			{
				if (child.Source != null && child.Source.OriginalString.Contains("Localization"))
				{
					// A matching dictionary without this entry is registered with a null name.
					var cultureName = (string)child["Localization.CurrentCultureName"];
					_availableCultures.Add(new LocalizationResourceSet(cultureName, child));
					Application.Current.Resources.MergedDictionaries.Remove(child);
				}
			}
		}

		public string[] GetAvailableCultures()
		{
			return _availableCultures.Select(x => x.CultureName).ToArray();
		}

		private void LoadInternalStrings(LocalizationResourceSet culture)
		{
			// Only string values under string keys are copied; "Localization.Title" and "Title"
			// both map to "Title", and whichever is enumerated last wins.
			foreach (var key in culture.Resources.Keys.OfType<string>().ToArray())
			{
				var value = culture.Resources[key];
				if (value is string)
				{
					var cleanKey = key;
					if (key.StartsWith("Localization."))
					{
						cleanKey = key.Substring("Localization.".Length);
					}
					_strings[cleanKey] = (string) value;
				}
			}
		}

		public bool SelectCulture(string cultureName)
		{
			var culture = _availableCultures.FirstOrDefault(x => x.CultureName == cultureName);
			if (culture == null)
			{
				return false;
			}

			// Reloading the default first resets keys the previous culture overrode, before the
			// new culture overlays its own.
			LoadInternalStrings(_defaultCulture);
			LoadInternalStrings(culture);

			// The default dictionary is never removed; only a previously inserted non-default one
			// is.
			if (_currentCulture != _defaultCulture && _currentCulture != null)
			{
				Application.Current.Resources.MergedDictionaries.Remove(_currentCulture.Resources);
			}
			if (culture != _defaultCulture)
			{
				Application.Current.Resources.MergedDictionaries.Insert(1, culture.Resources);
			}
			_currentCulture = culture;
			// Forces each bound property in open windows to re-read its source so localized text
			// updates.
			UpdateBindingSources();

			// The name is written even when it equals the current selection.
			_configurationService.WriteSetting(CurrentCultureConfigKey, cultureName);
			return true;
		}

		private static void UpdateBindingSources()
		{
			foreach (Window window in Application.Current.Windows)
			{
				UpdateBindingSources(window);
			}
		}

		private static IList<DependencyProperty> GetDependencyProperties(DependencyObject obj)
		{
			var result = new List<DependencyProperty>();
			// PropertyFilterOptions.All also returns properties that are unset or hold defaults,
			// so bindings on any dependency property are found.
			foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(obj, new Attribute[]
			{
				new PropertyFilterAttribute(PropertyFilterOptions.All)
			}))
			{
				var dpDescriptor = DependencyPropertyDescriptor.FromProperty(descriptor);
				if (dpDescriptor != null)
				{
					result.Add(dpDescriptor.DependencyProperty);
				}
			}
			return result;
		}

		private static void UpdateBindingSources(DependencyObject dependencyObject)
		{
			foreach (var guiElement in EnumerateVisualDescendents(dependencyObject))
			{
				foreach (var prop in GetDependencyProperties(guiElement))
				{
					// Properties without a binding give null, hence the null-conditional call.
					var binding = BindingOperations.GetBindingExpressionBase(guiElement, prop);
					binding?.UpdateTarget();
				}
			}
		}

		private static IEnumerable<DependencyObject> EnumerateVisualChildren(DependencyObject dependencyObject)
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
			{
				yield return VisualTreeHelper.GetChild(dependencyObject, i);
			}
		}

		private static IEnumerable<DependencyObject> EnumerateVisualDescendents(DependencyObject dependencyObject)
		{
			// Depth-first pre-order walk: the element itself, then each child's whole subtree.
			yield return dependencyObject;
			foreach (var child in EnumerateVisualChildren(dependencyObject))
			{
				foreach (var descendent in EnumerateVisualDescendents(child))
				{
					yield return descendent;
				}
			}
		}

		private string GetLocalizedStringTemplate(string key)
		{
			string value;
			// A missing key leaves value null, which makes the builder static.
			_strings.TryGetValue(key, out value);
			return value;
		}

		public LocalizationStringBuilderBase GetString(string key, Dictionary<string, object> keys = null)
		{
			// Values are formatted with the thread's current culture, not the selected UI culture.
			var builder = new LocalizationStringBuilder(GetLocalizedStringTemplate(key), false, CultureInfo.CurrentCulture);
			// A null keys argument is treated as no values.
			foreach (var entry in keys ?? new Dictionary<string, object>())
			{
				builder.Set(entry.Key, entry.Value);
			}
			return builder;
		}
	}
}
