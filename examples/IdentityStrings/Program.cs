using System;
using System.Globalization;
using Identity.Product.UI.Resources;

namespace IdentityStrings
{
	// Prints the texts of a sign-in and trial screen, as its UI would show them.
	public static class Program
	{
		public static void Main()
		{
			Console.WriteLine(Resources.DefaultWelcomeContentHeadline);
			Console.WriteLine(Resources.DefaultWelcomeContentDetail);
			Console.WriteLine("[" + Resources.SignInLabel + "]");
			// string.Format throws a FormatException if the resource text has a placeholder above
			// {0}, since only one argument is given.
			Console.WriteLine(string.Format(Resources.SignedInAsText, "user@example.com"));
			Console.WriteLine(Resources.DefaultTrialEndedContentHeadline);
			// Zero days is the count shown once the trial has ended.
			Console.WriteLine(string.Format(Resources.DaysLeftLabel, 0));
			Console.WriteLine("[" + Resources.BuyNowButton + "] [" + Resources.SignOutButton + "]");

			// No satellite assembly ships, so another culture falls back to the neutral text.
			Resources.Culture = CultureInfo.GetCultureInfo("fr-FR");
			Console.WriteLine("fr-FR: " + Resources.SignOutButton);
		}
	}
}
