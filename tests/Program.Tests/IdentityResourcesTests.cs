/*
 * Reads each public static string property of Resources by reflection and fails, naming it, if its
 * text is null or empty; Culture and other non-string properties are skipped.
 */
using System.Reflection;
using Identity.Product.UI.Resources;
using Xunit;

namespace Program.Tests
{
	public class IdentityResourcesTests
	{
		[Fact]
		public void EveryStringPropertyHasText()
		{
			foreach (PropertyInfo property in typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static))
			{
				if (property.PropertyType == typeof(string))
				{
					Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);
				}
			}
		}
	}
}
