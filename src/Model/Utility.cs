using System;
using System.Reflection;

namespace BulletTime.Model
{
	public static class Utility
	{
		/// <summary>
		/// Makes a copy with create, then copies the rest of source's public settable properties onto it
		/// </summary>
		public static T DeepClone<T>(T source, Func<T, T> create)
		{
			var result = create(source);

			// Properties that are get-only or indexed are left as create made them. Values are
			// assigned as they are, so reference values are shared with source.
			foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
				{
					property.SetValue(result, property.GetValue(source));
				}
			}

			return result;
		}
	}
}
