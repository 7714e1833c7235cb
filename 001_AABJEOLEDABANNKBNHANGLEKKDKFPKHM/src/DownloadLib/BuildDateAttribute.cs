/*
 * Assembly-level attribute recording a build timestamp, given as a DateTime or as a string parsed
 * with invariant culture.
 */
using System;
using System.Globalization;

namespace DownloadLib
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
	internal sealed class BuildDateAttribute : Attribute
	{
		private readonly DateTime buildDate;

		public BuildDateAttribute(DateTime date)
		{
			this.buildDate = date;
		}
		public BuildDateAttribute(string date)
		{
			// A string with no zone is read as UTC and the result comes back in local time;
			// unparseable text throws FormatException.
			this.buildDate = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
		}

		public DateTime BuildDate
		{
			get { return this.buildDate; }
		}
	}
}
